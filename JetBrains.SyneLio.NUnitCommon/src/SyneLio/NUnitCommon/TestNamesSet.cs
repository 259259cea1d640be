/*
 * Serializable set of test names that matches a name exactly, or any name nested under an entry.
 */
using System;
using System.Collections;

namespace JetBrains.SyneLio.NUnitCommon
{
    [Serializable]
    public class TestNamesSet
    {
        /// <summary>
        /// List of test names to match
        /// </summary>
        /// <param name="testList"></param>
        public TestNamesSet(ArrayList testList)
        {
            this.myTestList = testList;
        }

        public bool Contains(string name)
        {
            // An empty list matches nothing.
            foreach (var testname in myTestList)
            {
                var test = (string) testname;
                // An entry longer than the name cannot match. With entry "A.B", the names "A.B",
                // "A.B.C" and "A.B+Inner" match, but "A.BC" does not.
                if (test.Length > name.Length)
                    continue;
                if (test == name) return true;
                foreach (var sep in new[] {'.', '+'})
                {
                    if (name.StartsWith(test + sep)) return true;
                }
            }
            return false;
        }

        public bool IsEmpty
        {
            get { return myTestList.Count==0; }
        }

        private readonly ArrayList myTestList;
    }
}
