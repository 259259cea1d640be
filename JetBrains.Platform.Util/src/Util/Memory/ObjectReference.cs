/*
 * Names one link in a reference chain: the field and the instance holding it, which is null for a
 * static field. ToString prints the declaring type, the instance and the field name.
 */
using System.Reflection;

namespace JetBrains.Util.Memory
{
    public class ObjectReference
    {
        private readonly object myObject;
        private readonly FieldInfo myFieldInfo;

        public object Object => this.myObject;

        public FieldInfo FieldInfo => this.myFieldInfo;

        public ObjectReference(object obj, FieldInfo fieldInfo)
        {
            this.myObject = obj;
            this.myFieldInfo = fieldInfo;
        }

        public ObjectReference(FieldInfo fieldInfo)
          : this(null, fieldInfo)
        {
        }

        public override string ToString()
        {
            return "Type:" + this.myFieldInfo.DeclaringType + ", instance:" + this.myObject + ", field:" + this.myFieldInfo.Name;
        }
    }
}
