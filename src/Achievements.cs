/*
 * Polls a fixed list of achievement conditions and a rotating set of three daily challenges, saves
 * what has been met as delimited strings, and celebrates unlocks with toasts and confetti.
 * Achievements.Tick is meant to be called repeatedly: it records the current preset and layout on
 * every call but evaluates conditions at most every two seconds of unscaled time, and it then runs
 * Daily.Tick on those same throttled passes. Unlocks queue a count in Confetti, whose single live
 * instance turns that count into falling cubes in front of the camera on its next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static TorriFen.UiKit;

namespace TorriFen
{
    public static class Achievements
    {
        /// <summary>
        /// Tick polls Check for every id not yet unlocked; a Check that throws is treated as not
        /// met.
        /// </summary>
        public class A { public string Id, Name, Desc, Icon; public Func<bool> Check; }

        /// <summary>
        /// Because "all" is the last entry, it sees unlocks granted earlier in the same pass, and
        /// since its own id is not yet in the set it needs 25 other ids; "first" always passes, so
        /// it unlocks on the first check.
        /// </summary>
        public static readonly List<A> All = new List<A>
        {
            new A{Id="first", Name="Hello there", Desc="Open the menu", Icon="home", Check=()=>true},
            new A{Id="room1", Name="Door opener", Desc="Join a room", Icon="room", Check=()=>Tracker.RoomsJoined>=1},
            new A{Id="room10", Name="Room hopper", Desc="Join 10 rooms in one session", Icon="room", Check=()=>Tracker.RoomsJoined>=10},
            new A{Id="room25", Name="Globetrotter", Desc="Have 25 rooms in your history", Icon="world", Check=()=>RoomsSeen>=25},
            new A{Id="meet10", Name="Social monke", Desc="Meet 10 players", Icon="players", Check=()=>Met>=10},
            new A{Id="meet30", Name="Popular", Desc="Meet 30 different players", Icon="players", Check=()=>Met>=30},
            new A{Id="play30", Name="Warmed up", Desc="Play 30 minutes today", Icon="stats", Check=()=>Tracker.TodaySeconds>=1800},
            new A{Id="play60", Name="Dedicated", Desc="Play 1 hour today", Icon="stats", Check=()=>Tracker.TodaySeconds>=3600},
            new A{Id="play180", Name="No-lifer", Desc="Play 3 hours today", Icon="stats", Check=()=>Tracker.TodaySeconds>=10800},
            new A{Id="surv2", Name="Slippery", Desc="Survive 2 minutes untagged", Icon="tag", Check=()=>Tracker.LongestSurvival>=120},
            new A{Id="surv5", Name="Untouchable", Desc="Survive 5 minutes untagged", Icon="tag", Check=()=>Tracker.LongestSurvival>=300},
            new A{Id="tagged1", Name="Got got", Desc="Get tagged", Icon="tag", Check=()=>Tracker.TimesTagged>=1},
            new A{Id="tagged10", Name="Lava lover", Desc="Get tagged 10 times in a session", Icon="tag", Check=()=>Tracker.TimesTagged>=10},
            new A{Id="speed5", Name="Zoomer", Desc="Hit 5 m/s", Icon="perf", Check=()=>Trainer.TopSpeed>=5},
            new A{Id="speed8", Name="Speed demon", Desc="Hit 8 m/s", Icon="perf", Check=()=>Trainer.TopSpeed>=8},
            new A{Id="speed11", Name="Light speed", Desc="Hit 11 m/s", Icon="perf", Check=()=>Trainer.TopSpeed>=11},
            new A{Id="jump4", Name="Long jumper", Desc="Jump 4 m (approx.)", Icon="modes", Check=()=>Trainer.BestJump>=4},
            new A{Id="course", Name="Speedrunner", Desc="Finish a waypoint course", Icon="pin", Check=()=>Trainer.CoursesFinished>=1},
            new A{Id="friend", Name="Bestie", Desc="Label someone as Friend", Icon="star", Check=()=>Notes.AllLabeled.Any(x=>x[1]=="Friend")},
            new A{Id="photo", Name="Photographer", Desc="Take a screenshot", Icon="shot", Check=()=>ToolsKit.Shots>=1},
            new A{Id="music", Name="DJ", Desc="Play a song", Icon="music", Check=()=>Music.Playing},
            new A{Id="watch", Name="Timekeeper", Desc="Use Watch mode", Icon="modes", Check=()=>S.Mode.Value==1},
            new A{Id="holo", Name="Projectionist", Desc="Use Holo Projector mode", Icon="modes", Check=()=>S.Mode.Value==2},
            new A{Id="theme", Name="Designer", Desc="Save a custom theme", Icon="style", Check=()=>Themes.CustomThemeList.Count>0},
            new A{Id="preset", Name="Window shopper", Desc="Try 10 menu presets", Icon="style", Check=()=>presetsTried.Count>=10},
            new A{Id="layouts", Name="Interior decorator", Desc="Try 4 layouts", Icon="grid", Check=()=>layoutsTried.Count>=4},
            new A{Id="report", Name="Lobby guardian", Desc="Send a report", Icon="report", Check=()=>Reports.SentCount>=1},
            new A{Id="daily", Name="Daily grinder", Desc="Finish all 3 daily challenges", Icon="star", Check=()=>Daily.AllDone},
            new A{Id="ghost", Name="Haunted", Desc="Watch your own ghost replay", Icon="players", Check=()=>Trainer.GhostWatched},
            new A{Id="cam", Name="Director", Desc="Open Elvomex Cam", Icon="camera", Check=()=>CamBridge.IsOpen},
            new A{Id="all", Name="Completionist", Desc="Unlock 25 achievements", Icon="star", Check=()=>Unlocked.Count>=25},
        };

        /// <summary>
        /// Filled by Tick on every call and never saved, so the preset and layout achievements
        /// count only values seen since load.
        /// </summary>
        static readonly HashSet<string> presetsTried=new HashSet<string>();
        static readonly HashSet<string> layoutsTried=new HashSet<string>();
        /// <summary>
        /// Read live from History on each check rather than cached.
        /// </summary>
        static int Met=>History.PlayedWith.Count;
        static int RoomsSeen=>History.All.Count;

        /// <summary>
        /// Parsed lazily from S.Achieved.Value on first access; null counts as empty, empty
        /// segments are dropped and repeats collapse, so "a;;b;a" gives {a,b}.
        /// </summary>
        static HashSet<string> unlocked;
        public static HashSet<string> Unlocked { get {
            if(unlocked==null) unlocked=new HashSet<string>((S.Achieved.Value??"").Split(';').Where(x=>x.Length>0));
            return unlocked; } }
        /// <summary>
        /// Returns null for an id not in All.
        /// </summary>
        public static A ById(string id)=>All.FirstOrDefault(a=>a.Id==id);
        public static int Count=>Unlocked.Count;

        /// <summary>
        /// Starts at zero, so the first Tick evaluates immediately.
        /// </summary>
        static float nextCheck;
        public static void Tick()
        {
            // Done before the throttle so a preset chosen briefly between checks is still counted.
            presetsTried.Add(S.Preset.Value.ToString());
            layoutsTried.Add(Themes.Layout.ToString());
            // A check at t=10.0 sets nextCheck to 12.0; calls before 12.0 only record the preset
            // and layout.
            if(Time.unscaledTime<nextCheck) return;
            nextCheck=Time.unscaledTime+2f;
            foreach(var a in All)
            {
                if(Unlocked.Contains(a.Id)) continue;
                // Catching here keeps one failing condition from aborting the rest of the pass.
                bool met; try{ met=a.Check(); }catch{ met=false; }
                if(!met) continue;
                Unlocked.Add(a.Id);
                // Rewritten after each unlock, in set order rather than list order, so several
                // unlocks in one pass each persist at once.
                S.Achieved.Value=string.Join(";",Unlocked);
                Toasts.Show("Achievement unlocked!",a.Name+" - "+a.Desc,a.Icon,"#FACC15",true);
                Confetti.Burst();
                Timeline.Add("Unlocked "+a.Name);
                if(S.AutoMoments.Value) ToolsKit.Screenshot();
            }
            // Placed after the early return, so daily challenges share the two-second throttle.
            Daily.Tick();
        }

        // showcase: up to 3
        public static List<string> Showcase { get { return (S.Showcase.Value??"").Split(';').Where(x=>x.Length>0).Take(3).ToList(); } }
        /// <summary>
        /// Removes the id if present, otherwise appends it and evicts the oldest when full: [a,b,c]
        /// toggled with d becomes [b,c,d], then toggling b gives [c,d].
        /// </summary>
        public static void ToggleShowcase(string id){ var l=Showcase; if(!l.Remove(id)){ if(l.Count>=3) l.RemoveAt(0); l.Add(id);} S.Showcase.Value=string.Join(";",l); }
    }

    // rotating daily challenges
    public static class Daily
    {
        /// <summary>
        /// Pairs a challenge label with the condition Daily.Tick polls.
        /// </summary>
        class C { public string Name; public Func<bool> Done; }
        static readonly C[] Pool=new[]{
            new C{Name="Join 3 rooms", Done=()=>Tracker.RoomsJoined>=3},
            new C{Name="Play 20 minutes", Done=()=>Tracker.TodaySeconds>=1200},
            new C{Name="Play 45 minutes", Done=()=>Tracker.TodaySeconds>=2700},
            new C{Name="Survive 90 seconds untagged", Done=()=>Tracker.LongestSurvival>=90},
            new C{Name="Hit 6 m/s", Done=()=>Trainer.TopSpeed>=6},
            new C{Name="Get tagged 3 times", Done=()=>Tracker.TimesTagged>=3},
            new C{Name="Take a screenshot", Done=()=>ToolsKit.Shots>=1},
            new C{Name="Be in a full room", Done=()=>G.InRoom && G.PlayerCount>=G.MaxPlayers && G.MaxPlayers>0},
            new C{Name="Jump 3 m (approx.)", Done=()=>Trainer.BestJump>=3},
            new C{Name="Change your menu preset", Done=()=>S.Preset.Value!=0},
        };
        /// <summary>
        /// Local calendar date that keys saved daily progress.
        /// </summary>
        static string Today=>DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// Reseeded identically on every access within a day, so the same three indices come back
        /// each time; indices 0 to 9 are ordered by random keys and the first three taken.
        /// </summary>
        static int[] Picks { get { var rnd=new System.Random(DateTime.Now.DayOfYear*7+DateTime.Now.Year); return Enumerable.Range(0,Pool.Length).OrderBy(_=>rnd.Next()).Take(3).ToArray(); } }
        /// <summary>
        /// Expects "date|i,j"; a missing separator or an earlier date yields an empty set, which is
        /// how progress resets when the day changes.
        /// </summary>
        static HashSet<int> DoneSet { get { var p=(S.DailyDone.Value??"").Split('|'); if(p.Length<2||p[0]!=Today) return new HashSet<int>(); return new HashSet<int>(p[1].Split(',').Where(x=>x.Length>0).Select(int.Parse)); } }
        /// <summary>
        /// True only when every one of today's three picks is in the saved set.
        /// </summary>
        public static bool AllDone { get { var d=DoneSet; return Picks.All(d.Contains); } }
        /// <summary>
        /// One [name, "done" or ""] pair per pick, in pick order.
        /// </summary>
        public static List<string[]> List { get { var done=DoneSet; return Picks.Select(i=>new[]{Pool[i].Name, done.Contains(i)?"done":""}).ToList(); } }
        public static void Tick()
        {
            // Conditions read cumulative stats, so a challenge already satisfied is marked on the
            // first pass of the day.
            var d=DoneSet; bool changed=false;
            foreach(int i in Picks)
            {
                if(d.Contains(i)) continue;
                bool ok; try{ ok=Pool[i].Done(); }catch{ ok=false; }
                if(!ok) continue;
                d.Add(i); changed=true;
                Toasts.Show("Daily challenge done",Pool[i].Name,"star","#4ADE80",true);
            }
            // Saved once per pass and only when something new was completed.
            if(changed) S.DailyDone.Value=Today+"|"+string.Join(",",d);
        }
    }

    // confetti / particle bursts
    public class Confetti : MonoBehaviour
    {
        static Confetti I; static int pending;
        readonly List<P> live=new List<P>();
        class P { public Transform T; public Vector3 V; public float Born, Life; public Renderer R; }

        void Awake(){ I=this; }
        public static void Burst(int n=40){ if(S.Anim) pending+=n; }
        public static void Sparks(Vector3 at,Color c,int n=10)
        {
            if(I==null || !S.Anim || !S.Bursts.Value) return;
            var m=Gfx.Unlit(c);
            // Each spark flies in a random direction at 0.15 to 0.35 units per second, lives 0.35
            // s and starts at size 0.004.
            for(int i=0;i<n;i++) I.Spawn(at,UnityEngine.Random.onUnitSphere*UnityEngine.Random.Range(0.15f,0.35f),0.35f,0.004f,m);
        }
        void Spawn(Vector3 pos,Vector3 vel,float life,float size,Material m)
        {
            // The collider is removed so particles never interact physically.
            var go=GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(go.GetComponent<Collider>());
            go.transform.position=pos; go.transform.localScale=Vector3.one*size;
            var r=go.GetComponent<Renderer>(); r.sharedMaterial=m; UiKit.SetLayer(go,S.HideUi.Value?UiKit.UiLayer:0);
            live.Add(new P{T=go.transform,V=vel,Born=Time.unscaledTime,Life=life,R=r});
        }
        /// <summary>
        /// Built once on the first burst from the theme active then, so later theme changes do not
        /// recolour confetti.
        /// </summary>
        Material[] mats;
        void Update()
        {
            // Without a camera, queued bursts wait and live particles freeze until one exists.
            var cam=G.Cam; if(cam==null) return;
            if(pending>0)
            {
                if(mats==null){ var th=Themes.Current; mats=new[]{Gfx.Unlit(th.AccA),Gfx.Unlit(th.AccB),Gfx.Unlit(new Color(1,0.85f,0.2f)),Gfx.Unlit(Color.white),Gfx.Unlit(new Color(0.4f,0.9f,1))}; }
                // Spawn point sits 0.9 ahead of and 0.15 above the camera.
                var o=cam.transform.position+cam.transform.forward*0.9f+cam.transform.up*0.15f;
                // The queue is capped and cleared together: 100 pending spawns 60 and discards 40.
                int n=Mathf.Min(pending,60); pending=0;
                for(int i=0;i<n;i++)
                {
                    // The up component is always positive and the sideways spread wider, so pieces
                    // fountain upward and fan out.
                    var dir=cam.transform.up*UnityEngine.Random.Range(0.6f,1.4f)+cam.transform.right*UnityEngine.Random.Range(-1f,1f)+cam.transform.forward*UnityEngine.Random.Range(-0.3f,0.3f);
                    Spawn(o,dir,1.6f,0.018f,mats[UnityEngine.Random.Range(0,mats.Length)]);
                }
            }
            var dt=Time.unscaledDeltaTime;
            // Iterating backwards keeps RemoveAt from skipping entries.
            for(int i=live.Count-1;i>=0;i--)
            {
                var p=live[i]; float a=Time.unscaledTime-p.Born;
                // Also drops entries whose object was destroyed elsewhere.
                if(a>p.Life || p.T==null){ if(p.T) Destroy(p.T.gameObject); live.RemoveAt(i); continue; }
                // Constant downward acceleration of 1.6 per second squared, integrated per frame.
                p.V+=Vector3.down*1.6f*dt; p.T.position+=p.V*dt;
                // Faces along the line from the camera while spinning 400 degrees per second
                // around it.
                p.T.rotation=Quaternion.LookRotation(p.T.position-cam.transform.position)*Quaternion.Euler(0,0,a*400f);
                // Life above 1 s marks confetti (base 0.018) versus sparks (0.004); size shrinks
                // linearly to a 10% floor, so confetti at half life is 0.009.
                float k=Mathf.Lerp(1,0,a/p.Life); p.T.localScale=Vector3.one*(p.Life>1?0.018f:0.004f)*Mathf.Max(0.1f,k);
            }
        }
    }
}
