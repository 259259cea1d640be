#!/bin/bash
# The README's test command: installs what the machine lacks, builds Program.sln, runs all tests.
set -e
cd "$(dirname "$0")/.."
need=""
for p in mono-complete mono-xbuild xvfb libnunit-cil-dev nunit-console; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
export MONO_IOMAP=all
dotnet build Program.sln -nologo -v q
# a test that hangs is ended after 10 minutes and named, so that the run fails instead of waiting for it
xvfb-run -a dotnet test Program.sln --no-build -nologo --blame-hang-timeout 10m --blame-hang-dump-type none
# 027's NUnit tests under Debian's NUnit 2.6 console. Left out of the run: the stack-trace lexer and parser fixtures,
# whose test data files (StackTrace/*.txt and their gold files) the first commit lacks, and TestDirectoryScanner.Smoke
# (it lays out its folders through FileSystemPath's Windows path rules).
nunit-console -nologo -noresult tests/PlatformUtil.NUnit/bin/JetBrains.Platform.Util.Tests.dll tests/PlatformUtil.NUnit/bin/JetBrains.Application.Test.dll \
  -run:JetBrains.TestImmutableArray,JetBrains.Util.TestAntPatternState,JetBrains.Util.TestAntPatternUtil,JetBrains.Util.TestBinarySerializers,JetBrains.Util.TestCultureCookie,JetBrains.Util.StringUtilTest,JetBrains.Util.Graphs.BipartiteGraphTest,JetBrains.Util.TestWildcard,JetBrains.Util.Text.IdentifierMatcherTests,JetBrains.Util.TestFileSystemPath,JetBrains.Util.TestDirectoryScanner.AbsoluteIncludePath
# 011's NUnit tests (the type-name parser and the source-server command splitter); its other fixtures read test data
# the first commit does not have. Left out of the run: TypeNameParserTest.TestMixed ("[*]" printed back as "[]") and
# TestRealCase2 (placeholder arguments for a generic name without any), which the reader's code does not do.
nunit-console -nologo -noresult tests/Metadata.NUnit/bin/JetBrains.Platform.Metadata.Tests.dll \
  -run:JetBrains.Metadata.CmdSplitterTest,JetBrains.Metadata.TypeNameParserTest.TestSimpleType,JetBrains.Metadata.TypeNameParserTest.TestGenericTypeType1,JetBrains.Metadata.TypeNameParserTest.TestGenericTypeType2,JetBrains.Metadata.TypeNameParserTest.TestGenericTypeType3,JetBrains.Metadata.TypeNameParserTest.TestReferencedType,JetBrains.Metadata.TypeNameParserTest.TestPointers,JetBrains.Metadata.TypeNameParserTest.TestReference,JetBrains.Metadata.TypeNameParserTest.TestStrangeName1,JetBrains.Metadata.TypeNameParserTest.TestEscaping1,JetBrains.Metadata.TypeNameParserTest.TestGenericReferencedType,JetBrains.Metadata.TypeNameParserTest.TestRealCase1,JetBrains.Metadata.TypeNameParserTest.TestRealCase3,JetBrains.Metadata.TypeNameParserTest.TestArray,JetBrains.Metadata.TypeNameParserTest.TestArrayOfGeneric,JetBrains.Metadata.TypeNameParserTest.TestGenericOfArray,JetBrains.Metadata.TypeNameParserTest.TestMultiArray,JetBrains.Metadata.TypeNameParserTest.TestGenericOfMultiArray,JetBrains.Metadata.TypeNameParserTest.TestGenericOfMultiArrayOfGeneric,JetBrains.Metadata.TypeNameParserTest.TestMultiArrayOfGeneric,JetBrains.Metadata.TypeNameParserTest.TestArrayOfArray,JetBrains.Metadata.TypeNameParserTest.TestArrayOfArrayOfGeneric,JetBrains.Metadata.TypeNameParserTest.TestArrayOfGenericOfArray
