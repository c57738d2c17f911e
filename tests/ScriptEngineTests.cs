/*
 * Tests the smnetjs bridge between managed types and scripts. EngineHost is embedded as the static
 * object host, EngineCounter as the constructible Counter with an indexer, and
 * CallistoScript.Objects.List as List. xUnit builds a new instance for each test, so each test
 * gets its own JSRuntime and script with EngineGlobal as the global type, and Dispose finishes
 * that runtime. The tests cover construction, calls, member reads and writes, error reports with
 * line numbers, managed exceptions, indexers and conversion of values in both directions.
 */
using System;
using System.Reflection;
using smnetjs;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// Scripts reach these static members as host.twice, host.keep and host.boom.
    /// </summary>
    [JSEmbedded(AccessibleName = "host")]
    public static class EngineHost
    {
        /// <summary>
        /// keep stores the Counter a script passes in, so the test can inspect it after the script
        /// has run.
        /// </summary>
        public static EngineCounter kept;
        public static int twice(int n) { return n * 2; }
        public static void keep(EngineCounter c) { kept = c; }
        /// <summary>
        /// The exception is thrown on purpose, so a test can watch how a managed exception reaches
        /// the code that called Eval.
        /// </summary>
        public static void boom() { throw new InvalidOperationException("boom"); }
    }

    /// <summary>
    /// Scripts construct this type as new Counter(...). Indexed = true lets them use c[n].
    /// </summary>
    [JSEmbedded(Name = "Counter", Indexed = true)]
    public class EngineCounter
    {
        public int count;
        public string label { get; set; }
        public EngineCounter(string label) { this.label = label; }
        public int add(int n) { return count += n; }
        /// <summary>
        /// The short index is ignored: every index reads and writes count, so c[2] = 7 followed by
        /// c[2] + c.count gives 7 + 7 = 14.
        /// </summary>
        public int this[short n] { get { return count; } set { count = value; } }
    }

    /// <summary>
    /// The empty static class is passed to InitScript as the script's global type.
    /// </summary>
    public static class EngineGlobal { }

    public class ScriptEngineTests : IDisposable
    {
        JSRuntime runtime = new JSRuntime();
        JSScript script;

        public ScriptEngineTests()
        {
            runtime.Embed(typeof(EngineHost));
            runtime.Embed(typeof(EngineCounter));
            runtime.Embed(typeof(CallistoScript.Objects.List));
            script = runtime.InitScript("test.js", typeof(EngineGlobal));
        }

        public void Dispose()
        {
            runtime.Finish();
        }

        [Fact]
        public void ScriptConstructsCallsReadsAndWritesEmbeddedTypes()
        {
            // Traced: add(2) makes count 2, add(3) makes it 5, times ten gives 50, the label goes
            // from 'a' to 'ab', and twice(50) returns 100. The kept object shows that script
            // writes reached the managed instance.
            int r = script.Eval<int>("var c = new Counter('a'); c.add(2); c.add(3); c.count = c.count * 10; c.label += 'b'; host.keep(c); host.twice(c.count)");
            Assert.Equal(100, r);
            Assert.Equal(50, EngineHost.kept.count);
            Assert.Equal("ab", EngineHost.kept.label);
            // Destroying a script and creating a new one in the same runtime leaves the embedded
            // host usable.
            runtime.DestroyScript(script);
            script = runtime.InitScript("again.js", typeof(EngineGlobal));
            Assert.Equal(4, script.Eval<int>("host.twice(2)"));
        }

        [Fact]
        public void ErrorsReportTheirLineAndManagedExceptionsReachTheCaller()
        {
            string msg = null;
            uint line = 0;
            // The handler records the script's name with the message and the report's line number.
            runtime.OnScriptError += (s, m, report) => { msg = s.Name + ": " + m; line = report.lineno; };
            bool ok;
            // The undefined call is on the third line. With the out overload, Eval reports failure
            // through ok instead of throwing.
            script.Eval<Action>("var a = 1;\nvar b = 2;\nnosuch();", out ok);
            Assert.False(ok);
            Assert.Equal(3u, line);
            Assert.Contains("test.js: ReferenceError", msg);
            // The managed exception reaches the caller wrapped in TargetInvocationException with
            // the original as InnerException, and the later 1 + 2 shows that the script still
            // runs.
            Exception e = Assert.Throws<TargetInvocationException>(() => script.Eval<Action>("host.boom()"));
            Assert.Equal("boom", e.InnerException.Message);
            Assert.Equal(3, script.Eval<int>("1 + 2"));
        }

        [Fact]
        public void ListIndexerReadsAndWritesFromScript()
        {
            // Traced: the list holds 'a' and 5, l[1] = 'z' replaces the 5, then 'a' + 'z' + length
            // 2 + (l[7] === null) gives "az2true", so an index past the end reads null.
            Assert.Equal("az2true", script.Eval<string>("var l = new List(); l.add('a'); l.add(5); l[1] = 'z'; l[0] + l[1] + l.length + (l[7] === null)"));
        }

        [Fact]
        public void IndexerWithAShortIndexIsWritten()
        {
            Assert.Equal(14, script.Eval<int>("var c = new Counter('a'); c[2] = 7; c[2] + c.count"));
        }

        [Fact]
        public void ValuesConvertBothWaysWithExactTypes()
        {
            script.Eval<Action>("function types() { var t = []; for (var i = 0; i < arguments.length; i++) t.push(typeof arguments[i]); return t.join(' '); }\nfunction id(x) { return x; }");
            EngineCounter c = new EngineCounter("x");
            // With several params arguments the leading null is one element, and typeof gives
            // object for it and for the Counter, boolean, number for both 3 and 2.5, and string.
            Assert.Equal("object boolean number number string object", script.CallFunction<string>("types", null, true, 3, 2.5, "s", c));
            // A lone null would be taken as the params array itself, so it is wrapped in an array
            // of one null.
            Assert.Null(script.CallFunction<string>("id", new object[] { null }));
            Assert.Equal(true, script.CallFunction<object>("id", true));
            // Values come back with their exact CLR types: int stays int, double stays double,
            // non-ASCII text survives, and the same Counter instance is returned.
            Assert.IsType<int>(script.CallFunction<object>("id", 3));
            Assert.IsType<double>(script.CallFunction<object>("id", 2.5));
            Assert.Equal("héllo", script.CallFunction<object>("id", "héllo"));
            Assert.Same(c, script.CallFunction<object>("id", c));
            // Converting the same object twice yields equal script values.
            Assert.Equal(JSConvert.ToJSVal(script, c), JSConvert.ToJSVal(script, c));
        }
    }
}
