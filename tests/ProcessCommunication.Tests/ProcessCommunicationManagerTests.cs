/*
 * Exercises the message exchange end to end: the game sends, and the utility's process callback
 * records each message as its id and JSON data in _processed, then returns whatever the swappable
 * _answer delegate decides. Answers come back to the game's callbacks while both sides are ticked.
 * TickUntil is the shared pump, and the game's recorded log lets tests count what it reported. The
 * constructor gives each test fresh managers, and Dispose deinitializes both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Xunit;
using Result = ProcessCommunication.ProcessCommunicationManager.MessageProcessResult;

namespace ProcessCommunication.Tests
{
    // The game and its utility as two managers in this one process, on map names of each test's own.
    public class ProcessCommunicationManagerTests : IDisposable
    {
        /// <summary>
        /// Keeps every logged line, with warnings and errors prefixed, under a lock so lines can be
        /// added and counted from different threads; Count tallies each line containing the text,
        /// so a repeated message counts every time.
        /// </summary>
        class RecordingLogger : ILogger
        {
            readonly List<string> _lines = new List<string>();
            public void Log(string message) { lock (_lines) _lines.Add(message); }
            public void LogWarning(string message) => Log("warning: " + message);
            public void LogError(string message) => Log("error: " + message);
            public int Count(string message) { lock (_lines) return _lines.Count(line => line.Contains(message)); }
        }

        /// <summary>
        /// Logged by the game when an answer arrives that no pending callback waits for.
        /// </summary>
        const string NotWaitingFor = "received callback we're not waiting for";
        readonly ProcessCommunicationManager.Settings _gameSettings;
        readonly ProcessCommunicationManager _game = new ProcessCommunicationManager();
        readonly ProcessCommunicationManager _utility = new ProcessCommunicationManager();
        readonly RecordingLogger _gameLog = new RecordingLogger();
        readonly List<string> _processed = new List<string>();
        /// <summary>
        /// By default the message goes back unchanged at once; tests replace this to change the
        /// data or defer the answer.
        /// </summary>
        Func<MessageToClient, Result> _answer = message => Result.returnCallbackNow;

        public ProcessCommunicationManagerTests()
        {
            string toGame = "to_game_" + Guid.NewGuid(), toUtility = "to_utility_" + Guid.NewGuid();
            _gameSettings = Settings(toGame, toUtility);
            _game.Initialize("game", _gameSettings, (manager, message) => Result.returnCallbackNow, _gameLog, false);
            _utility.Initialize("utility", Settings(toUtility, toGame), (manager, message) =>
            {
                _processed.Add(message.messageId + " " + message.data);
                return _answer(message);
            }, new NullLogger(), false);
        }

        public void Dispose()
        {
            _game.Deinitialize();
            _utility.Deinitialize();
        }

        static ProcessCommunicationManager.Settings Settings(string input, string output)
        {
            return new ProcessCommunicationManager.Settings { inputMappedFileName = input, outputMappedFileName = output, sleepTimePerFrame = 1 };
        }

        /// <summary>
        /// Checks the condition before each round, so it returns without ticking if it already
        /// holds; otherwise it ticks the game, then the utility, and sleeps 1 ms, failing the test
        /// after 10 seconds.
        /// </summary>
        void TickUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                _game.Tick();
                _utility.Tick();
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void MessageIsProcessedByTheOtherSideAndItsAnswerComesBackOnTick()
        {
            _game.StartRunning();
            _utility.StartRunning();
            _answer = message => { message.data = "\"answer\""; return Result.returnCallbackNow; };
            string answer = null;
            _game.SendMessage<string, string>(2, "no callback");
            _game.SendMessage<string, string>(1, "question", a => answer = a);

            TickUntil(() => answer != null);

            // The utility set the data to the JSON text "answer", which reaches the callback
            // deserialized.
            Assert.Equal("answer", answer);
            Assert.Equal(new[] { "2 \"no callback\"", "1 \"question\"" }, _processed);
            // an answer to the first message would have come before the second's
            Assert.Equal(0, _gameLog.Count(NotWaitingFor));
        }

        [Fact]
        public void AnswerCanComeLater()
        {
            _game.StartRunning();
            _utility.StartRunning();
            MessageToClient kept = null;
            string later = null, again = null;
            _answer = message =>
            {
                if (message.messageId == 1)
                {
                    kept = message;
                    // Message 1 is held back: the utility neither answers it nor processes it
                    // again until the test queues its answer by hand.
                    return Result.returnCallbackLaterAndDontAutoProcess;
                }
                // For message 2, processing repeats on each utility tick while fewer than four
                // entries are recorded: entries 2 and 3 ask to keep processing, and entry 4
                // answers now.
                return _processed.Count < 4 ? Result.returnCallbackLaterAndKeepAutoProcessing : Result.returnCallbackNow;
            };

            _game.SendMessage<string, string>(1, "later", a => later = a);
            TickUntil(() => kept != null);
            // An extra utility tick leaves _processed at one entry, so the held message is not
            // processed again.
            _utility.Tick();
            Assert.Single(_processed);
            kept.data = "\"done\"";
            // Queuing the kept message itself, with new data, delivers "done" to the waiting
            // callback.
            _utility.AddCallbackToTheSendingQueue(kept);
            TickUntil(() => later != null);
            Assert.Equal("done", later);

            _game.SendMessage<string, string>(2, "again", a => again = a);
            // Stops as soon as message 2 is first processed, so the single utility ticks after it
            // can be counted exactly.
            TickUntil(() => _processed.Count == 2);
            _utility.Tick();
            Assert.Equal(3, _processed.Count);
            _utility.Tick();
            TickUntil(() => again != null);
            Assert.Equal("again", again);
            Assert.Equal(4, _processed.Count);
        }

        [Fact]
        public void PingIsEchoedWithoutProcessingAndOtherNegativeIdsAreDropped()
        {
            _game.StartRunning();
            _utility.StartRunning();
            string dropped = null, ping = null;
            // Id -2 is neither processed nor answered; this is checked once the ping, sent after
            // it, has come back.
            _game.SendMessage<string, string>(-2, "other", a => dropped = a);
            _game.SendMessage<string, string>(-1, "ping", a => ping = a);

            TickUntil(() => ping != null);

            Assert.Equal("ping", ping);
            Assert.Null(dropped);
            Assert.Empty(_processed);
        }

        [Fact]
        public void MessagesOutliveRestartsAndAreAnsweredOnce()
        {
            _game.StartRunning();
            var answers = new int[7];
            for (int i = 0; i < 5; i++)
            {
                int id = i;
                _game.SendMessage<string, string>(id, "message", a => answers[id]++);
            }
            Thread.Sleep(100); // the first message is now in the map and the second waits for it to empty

            // Stopping hands back all five unanswered messages, including the one already in the
            // map; they are sorted before comparing.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, _game.StopAndGetRestartData(false).Select(m => m.messageId).OrderBy(id => id));
            for (int i = 0; i < 3; i++)
                _game.RestartAndResendMessages();
            _game.SendMessage<string, string>(5, "last", a => answers[5]++);
            _utility.StartRunning();

            TickUntil(() => answers[5] > 0);
            // Ids 0 to 5 are each answered exactly once, even after three restarts, and id 6 has
            // not been sent yet.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 0 }, answers);

            // the stopped utility restarts while the game's input thread waits for its mutex
            _utility.StopRunning();
            Thread.Sleep(50);
            // Opens the named mutex formed from the game's input map name plus _mutex; the 50 ms
            // sleeps give the game's input thread time to block on it.
            using (var gameInput = Mutex.OpenExisting(_gameSettings.inputMappedFileName + "_mutex"))
            {
                gameInput.WaitOne();
                Thread.Sleep(50);
                _utility.RestartAndResendMessages();
                gameInput.ReleaseMutex();
            }
            _game.SendMessage<string, string>(6, "after", a => answers[6]++);
            TickUntil(() => answers[6] > 0);
        }

        [Fact]
        public void TickKeepsTheTargetProcessOpen()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string script = Path.Combine(folder, "utility.sh"), launched = Path.Combine(folder, "launched");
            Directory.CreateDirectory(folder);
            // The script appends one line to launched per run, so launches() counts how often the
            // game started it.
            File.WriteAllText(script, "#!/bin/sh\necho launched >> " + launched + "\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            Func<int> launches = () => File.Exists(launched) ? File.ReadAllLines(launched).Length : 0;
            // The settings object given to Initialize is changed afterwards; the test relies on
            // the game reading these fields when it ticks.
            _gameSettings.reopenTargetProcessIfClosed = true;
            _gameSettings.targetProcessName = "not_running_" + Guid.NewGuid();
            _gameSettings.targetProcessPath = script;
            _gameSettings.delayBetweenRestartAttempt = 500;

            _game.Tick();
            // A tick does not launch the script at once: 100 ms later nothing has run, and only
            // further ticks bring the first launch.
            Thread.Sleep(100);
            Assert.Equal(0, launches());
            TickUntil(() => launches() == 1);
            _game.Tick();
            Thread.Sleep(100);
            Assert.Equal(1, launches());
            TickUntil(() => launches() == 2);

            // With this set, the next attempt logs a stop-and-restart instead of running the
            // script, so launches stays at two.
            _gameSettings.dontCreateWindowsUtilityProcess = true;
            int restarts = _gameLog.Count("Stopping and getting restart data");
            TickUntil(() => _gameLog.Count("Stopping and getting restart data") > restarts);
            Thread.Sleep(100);
            Assert.Equal(2, launches());
        }

        [Fact]
        public void ClearInputOutputMappedFilesEmptiesAMessageLeftInTheMap()
        {
            _game.StartRunning();
            _game.SendMessage<string, string>(1, "left");
            // Opens the game's output map, which is the utility's input; the utility is never
            // started, so the message stays there.
            using (var map = MemoryMappedFile.CreateOrOpen(_gameSettings.outputMappedFileName, 65535))
            using (var view = map.CreateViewStream())
            {
                var stream = new StreamString(view);
                TickUntil(stream.DoesStreamContainData);

                _utility.ClearInputOutputMappedFiles();

                Assert.False(stream.DoesStreamContainData());
            }
        }

        [Fact]
        public void AnswerNobodyWaitsForIsLogged()
        {
            _game.StartRunning();
            _utility.StartRunning();

            _utility.AddCallbackToTheSendingQueue(new MessageToClient { guid = Guid.NewGuid(), data = "\"late\"" });

            TickUntil(() => _gameLog.Count(NotWaitingFor) == 1);
        }
    }
}
