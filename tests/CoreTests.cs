/*
 * Unit tests for the helpers the feature tests rely on: member lookup and overload calls by name
 * through Reflect, the per-frame cost figure in Perf, and the capped event list in Timeline.
 * Parallel runs are switched off for the whole assembly because these tests and the feature tests
 * reset and read shared static state, such as Driver frames, Timeline.Events and the scene. Run
 * side by side, they would spoil one another's readings.
 */
using System.Linq;
using TorriFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorriFen.Tests
{
    public class ReflectTests
    {
        /// <summary>
        /// Base, Mid and Leaf form a three-level chain with a private field two levels up. Leaf
        /// also has a public field that shares its name with Base's protected property, so the
        /// lookup order decides which member wins.
        /// </summary>
        private class Base { private int hidden = 7; protected string Prop => "base"; }
        private class Mid : Base { }
        private class Leaf : Mid { public float Prop = 2f; }
        private enum Kind { First, Second }
        private class Target
        {
            public string Seen;
            public string Pick(int a) => "one:" + a;
            public string Pick(int a, string b, Kind k, float f = 1.5f) { Seen = $"{a}|{b ?? "null"}|{k}|{f}"; return Seen; }
        }

        [Fact]
        public void MembersAreFoundUpTheBaseChainFieldFirst()
        {
            var o = new Leaf();
            Assert.Equal(7, Reflect.Get<int>(o, "hidden"));
            Assert.Equal(2f, Reflect.Get<float>(o, "Prop"));          // the field on Leaf hides the base property
            Assert.Equal("base", Reflect.Get<string>(new Mid(), "Prop"));
            Assert.Equal(-1, Reflect.Get(o, "missing", -1));
            Assert.Equal(-1f, Reflect.Get(o, "hidden", -1f));          // no conversion from int to float
            Assert.Null(Reflect.Raw(null, "hidden"));
        }

        [Fact]
        public void CallPicksTheClosestOverloadAndFillsTheRest()
        {
            var t = new Target();
            Assert.Equal("one:3", Reflect.Call(t, null, "Pick", 3));
            // Traced: Call picks the four-parameter Pick. a = 4, b gets null because 5 is not a
            // string, and k gets First because null cannot be an enum. f, not passed, takes its
            // declared 1.5.
            Reflect.Call(t, null, "Pick", 4, 5, null);                 // wrong type and null become defaults
            Assert.Equal("4|null|First|1.5", t.Seen);
            // A method name with no match returns null rather than throwing.
            Assert.Null(Reflect.Call(t, null, "Nothing"));
        }

        [Fact]
        public void TypeLooksUpUnqualifiedNamesUnderGorillaNetworking()
        {
            Assert.Equal(typeof(ReflectTests), Reflect.Type("TorriFen.Tests.ReflectTests"));
            Assert.Null(Reflect.Type("NoSuchTypeAnywhere"));
        }
    }

    public class PerfTests
    {
        /// <summary>
        /// Reads the leading number of Perf.Text with the invariant culture, so a comma-decimal
        /// locale cannot break the parse.
        /// </summary>
        private static double Ms() => double.Parse(Perf.Text.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void EachFramesTotalIsFoldedOnceByALaterFrame()
        {
            UnityEngine.Driver.Reset();
            for (int i = 0; i < 2; i++) { UnityEngine.Driver.Frame(); Perf.Begin(); Perf.End(); }
            UnityEngine.Driver.Frame();
            Perf.Begin(); System.Threading.Thread.Sleep(10); Perf.End();
            double mid = Ms();
            Perf.Begin(); System.Threading.Thread.Sleep(10); Perf.End();   // pairs in one frame add up, not yet folded
            Assert.Equal(mid, Ms());
            UnityEngine.Driver.Frame();
            Perf.Begin(); Perf.End();
            // The folded figure is expected to move only a 0.05 share toward the finished frame's
            // ~20 ms: new ≥ 0.95 × mid + 0.05 × 20, with 0.01 ms slack.
            Assert.True(Ms() - mid * 0.95 >= 20 * 0.05 - 0.01, Perf.Text);
        }
    }

    public class TimelineTests
    {
        [Fact]
        public void NewestFirstCappedAtEighty()
        {
            Timeline.Events.Clear();
            // With 85 adds and a cap of 80, events 0 to 4 drop off the old end, so event 84 is
            // first and event 5 last.
            for (int i = 0; i < 85; i++) Timeline.Add("event " + i);
            Assert.Equal(80, Timeline.Events.Count);
            Assert.EndsWith("event 84", Timeline.Events.First());
            Assert.EndsWith("event 5", Timeline.Events.Last());
        }
    }
}
