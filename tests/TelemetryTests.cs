/*
 * Runs host days with telemetry on and checks the CSV it writes. The checks cover the header and
 * session row, one sample row a second, day start and end rows with tallies, reactions to
 * symptoms, day profiles and opportunity counts, prompt checks and error reporting. Rows are read
 * back through Session.Events or directly from Telemetry.FilePath. By the header, column 3 is the
 * row kind, 4 the event, 5 its value and 6 its free text. Two tests start a separate host under a
 * fresh temp root with Session.RunHost, to see how a day left open at quit is closed and what
 * happens when the folder cannot be created.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;


namespace Sanity.Tests
{
    // Telemetry, reactions, day insights, the prompt check and error reporting.
    public class TelemetryTests
    {
        private readonly Session session = new Session();

        /// <summary>
        /// A new folder under the temp path, made unique by a GUID, so each separate host run
        /// starts without an existing telemetry folder.
        /// </summary>
        private static string NewRoot() => Path.Combine(Path.GetTempPath(), "sanity-host-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void TelemetryKeepsTheSessionASampleASecondAndTheDayWithItsTallies()
        {
            // One teammate fewer than last time, so a stale count shows.
            session.World.Round.connectedPlayersAmount = 1;
            // 5.2 s on the moon must produce exactly 5 sample rows of kind S, one per whole
            // second.
            string log = session.Play("land", "wait 5.2", "orbit", "wait 1");
            Assert.Matches(@"[\\/]Sanity_Telemetry[\\/]\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_Ava\.csv$", Telemetry.FilePath);
            Assert.StartsWith(Session.Root, Telemetry.FilePath);
            string[] file = File.ReadAllLines(Telemetry.FilePath);
            Assert.StartsWith("t,day,moon,kind,event,value,detail,sanity", file[0]);
            Assert.Matches(@"^0\.0,\d+,.*,E,SESSION,0,mod 0\.0\.1.*; mods 1 plugins: none watched", file[1]);
            // Column 31 of DAY_START is expected to read 2 even though connectedPlayersAmount was
            // set to 1.
            Assert.Equal("2", session.Events("DAY_START").Single()[31]);
            Assert.Equal(5, session.Events("").Count(row => row[3] == "S"));
            Assert.Single(session.Events("DAY_ELIGIBILITY"));
            string end = session.Events("DAY_END").Single()[6];
            Assert.Matches("calm=5s .* min_sanity=100\\.0 .* ended=left$", end);
            // The DAY_END detail, which ends with ended=left after orbit, is also printed as the
            // day summary after the moon's name.
            Assert.Contains("(41 Experimentation) summary: " + end, log);
        }

        [Fact]
        public void GrabsDepositsAndYourDeathAreLogged()
        {
            session.Play("land", "go inside");
            session.Beside("bell");
            session.Play("grab bell", "go ship", "drop", "move Cleo inside", "grab cup Cleo", "move Cleo ship", "drop Cleo", "die");
            // A grab inside records the item, its value and that it is new scrap. Deposits by the
            // player and by a teammate go to separate events, and the orbit summary tallies only
            // the player's own bell.
            Assert.Equal("Brass bell value 48 new scrap inside", session.Events("GRAB").Single()[6]);
            Assert.Equal("Brass bell value 48", session.Events("DEPOSIT").Single()[6]);
            Assert.Equal("Golden cup value 64 by Cleo", session.Events("DEPOSIT_TEAMMATE").Single()[6]);
            Assert.Equal("Mauling", session.Events("DIED").Single()[6]);
            Assert.Contains("grabs=1 grab_value=48 delivered=1 delivered_value=48", session.Play("orbit", "wait 0.1"));
        }

        [Fact]
        public void ADayLeftOpenIsClosedWhenTheRoundGoesAwayOrTheHostQuits()
        {
            // Disconnecting mid-day closes the open day with ended=disconnected.
            session.Play("land", "wait 2", "disconnect");
            Assert.EndsWith("ended=disconnected", session.Events("DAY_END").Single()[6]);

            string root = NewRoot();
            // The separate host's script ends after wait 2 without orbiting, so the day is closed
            // with ended=quit in the file it wrote.
            Session.RunHost(root, "config Telemetry.EnableTelemetry true\nland\nwait 2\n");
            string[] file = File.ReadAllLines(Directory.GetFiles(Path.Combine(root, "Sanity_Telemetry")).Single());
            Assert.EndsWith("ended=quit", file.Last(line => line.Contains(",E,DAY_END,")).Split(',')[6]);
        }

        [Fact]
        public void AFileThatCantBeWrittenTurnsTelemetryOffWithOneWarning()
        {
            string root = NewRoot();
            Directory.CreateDirectory(root);
            // A plain file named Sanity_Telemetry sits where the folder must go. The run must warn
            // exactly once and still show the readout.
            File.WriteAllText(Path.Combine(root, "Sanity_Telemetry"), "in the way");
            string printed = Session.RunHost(root, "config Telemetry.EnableTelemetry true\nland\ngo inside\nwait 5\nconfig Debug.ShowSanityReadout true\nshow\nquit\n");
            Assert.Single(Regex.Matches(printed, @"\[Warning:Sanity\] Telemetry disabled for this session"));
            Assert.Matches(@"Sanity: 9\d\.\d \(Calm\)", printed);
        }

        [Fact]
        public void EveryRowHasTheHeadersColumnsWhateverItsFreeText()
        {
            session.Play("land", "wait 1.5");
            session.World.Players[1].playerUsername = "Ben, \"the\"\r\nsecond";
            session.World.Players[1].KillPlayer(CauseOfDeath.Mauling);
            session.Play("wait 1");
            string[] file = File.ReadAllLines(Telemetry.FilePath);
            // Commas, quotes and a line break in a player name must not split or add columns:
            // every line still splits into exactly 50 fields.
            Assert.All(file, line => Assert.Equal(50, line.Split(',').Length));
            Assert.Contains(file, line => line.Contains(",E,TEAMMATE_DIED_NEARBY,"));
        }

        [Fact]
        public void ASymptomIsFollowedByAReactionRowSayingWhatThePlayerDid()
        {
            SanityDirector.Paused = true;
            session.Play("land", "go inside", "wait 1");
            session.Fire("PhantomSound", 60f);
            // Eighteen 20° turns make a full circle, and the reaction row records a start angle
            // from 90 to 179, that the player turned, and the scan.
            for (int turn = 0; turn < 18; turn++) session.Play("turn 20");
            session.Play("action PingScan", "wait 7");
            string sound = session.Events("REACTION").Single(row => row[6].Contains("name=PhantomSound"))[6];
            Assert.Matches("kind=real name=PhantomSound dir=1 start_angle=(1[0-7]|9)[0-9] turned=1 .* scan=1 ", sound);
            Assert.Contains("confound=none", sound);
            session.Play("go outside", "walk 12");
            session.Fire("PhantomSteps", 60f);
            // Sprinting and taking 5 damage just after the steps mark the reaction as sprinted and
            // confounded by damage. The measured speed before the symptom is checked against the
            // walking speed.
            session.Play("walk 6 sprint", "hurt 5", "wait 7");
            string steps = session.Events("REACTION").Single(row => row[6].Contains("name=PhantomSteps"))[6];
            // Walking speed over the 3 s before: 2.6 m/s.
            Assert.InRange(float.Parse(Regex.Match(steps, @"v_b=([\d.]+)").Groups[1].Value), 2.4f, 2.8f);
            Assert.Contains("sprinted=1", steps);
            Assert.Contains("confound=damage", steps);
        }

        [Fact]
        public void AnsweringOnTheWalkieAndQuietControlMomentsAreReactionsToo()
        {
            session.Play("land", "wait 1", "grab walkie", "use", "move Ben outside", "move Cleo outside");
            session.Fire("PhantomWalkie", 60f);
            // Talking during the reply window marks walkie=1. After 200 quiet seconds, a control
            // reaction with no symptom behind it is logged too.
            session.Play("wait 10", "talk", "wait 12");
            string answer = session.Events("REACTION").Single(row => row[6].Contains("name=PhantomWalkie"))[6];
            Assert.Contains("walkie=1", answer);
            Assert.Contains("has_walkie=1", answer);
            session.Play("wait 200");
            Assert.Contains(session.Events("REACTION"), row => row[6].StartsWith("kind=control name=control dir=1"));
        }

        [Fact]
        public void TheDayEndsWithWhereItWentAndWhatItOffered()
        {
            // The day passes through inside, outside and orbit, so the profile shows time shares
            // for each place and one trip. The opportunities row counts what was looked at, one
            // door and some items and lights, split by tier.
            session.Play("land", "go inside", "wait 1", "look light1", "wait 1", "look bell", "walk 2", "wait 1");
            session.World.Local.transform.position = Example.World.FacilityOrigin + new UnityEngine.Vector3(0f, 0f, 14f);
            session.Play("look door1", "wait 1", "go outside", "wait 2", "orbit", "wait 0.1");
            string profile = session.Events("DAY_PROFILE").Single()[6];
            Assert.Matches(@"^alive=\d+s inside=0\.\d\d outside=0\.\d\d ship=0\.\d\d .* trips=1 trip_median=\ds first_entry=\ds", profile);
            string offered = session.Events("DAY_OPPORTUNITIES").Single()[6];
            Assert.Matches(@"doors would_fire=1 \| items=[1-9] lights=[1-9] long_exits=0 long_exits_after_noon=0 \| by tier C/U/D/B: door 1/0/0/0 item [1-9]/0/0/0 light [1-9]/0/0/0 exit 0/0/0/0", offered);
        }

        [Fact]
        public void AMissingPromptIsLoggedAfterThreeChecksAndAtMostEvery30Seconds()
        {
            session.Play("land", "go inside");
            session.Beside("bell");
            session.Play("wait 3");
            Assert.Equal("Grab : [E]", session.World.Local.cursorTip.text);
            Assert.Empty(session.Events("PROMPT_MISSING"));
            // Traced from prompt off: at 0.9 s there is no row; by 1.6 s the third check has
            // failed and one row is logged. At 29.6 s it is still one, and by 31.6 s a second row
            // appears, so repeats wait about 30 s.
            session.Play("prompt off", "wait 0.9");
            Assert.Empty(session.Events("PROMPT_MISSING"));
            session.Play("wait 0.7");
            Assert.StartsWith("over an item (bell); tip enabled False", session.Events("PROMPT_MISSING").Single()[6]);
            session.Play("wait 28");
            Assert.Single(session.Events("PROMPT_MISSING"));
            session.Play("wait 2");
            Assert.Equal(2, session.Events("PROMPT_MISSING").Length);
        }

        [Fact]
        public void AFailingHookIsReportedOnceAndTheOthersAndTheGameGoOn()
        {
            session.Play("land", "go inside", "wait 1");
            float before = SanityMeter.Value;
            // Turning the camera off makes the diagnostics hook throw a NullReferenceException.
            // The error is warned about once and logged as SANITY_ERROR, while sanity keeps
            // draining by more than 1.5 in 5 s and show still prints the screen line.
            string printed = session.Play("camera off", "wait 5", "show");
            Assert.Single(Regex.Matches(printed, @"\[Warning:Sanity\] Error in diagnostics \(logged once, Sanity keeps going\): System\.NullReferenceException"));
            Assert.Equal("diagnostics: NullReferenceException: Object reference not set to an instance of an object.", session.Events("SANITY_ERROR").Single()[6]);
            Assert.True(SanityMeter.Value < before - 1.5f);
            Assert.Contains("screen:", printed);
        }
    }
}
