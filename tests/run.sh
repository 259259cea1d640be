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
xvfb-run -a dotnet test Program.sln --no-build -nologo
# 027's NUnit tests under Debian's NUnit 2.6 console. Left out of the run: the fixtures over FileSystemPath and
# FileSystemDefinition (their Win32 file API, kernel32, is not there under Mono on Linux), among them the stack-trace
# lexer and parser fixtures, whose test data files (StackTrace/*.txt and their gold files) the first commit lacks too.
nunit-console -nologo -noresult tests/PlatformUtil.NUnit/bin/JetBrains.Platform.Util.Tests.dll tests/PlatformUtil.NUnit/bin/JetBrains.Application.Test.dll \
  -run:JetBrains.TestImmutableArray,JetBrains.Util.TestAntPatternState,JetBrains.Util.TestAntPatternUtil,JetBrains.Util.TestBinarySerializers,JetBrains.Util.TestCultureCookie,JetBrains.Util.StringUtilTest,JetBrains.Util.Graphs.BipartiteGraphTest,JetBrains.Util.TestWildcard,JetBrains.Util.Text.IdentifierMatcherTests
