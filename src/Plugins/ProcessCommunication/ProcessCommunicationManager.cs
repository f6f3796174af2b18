/*
 * Exchanges JSON messages with another process through two named memory-mapped files, one read and
 * one written, each guarded by a named mutex. An input thread polls the input slot, routes replies
 * to waiting senders and queues requests. An output thread drains the send queue into the output
 * slot, registering any reply callback first. The host calls Initialize, then StartRunning, then
 * Tick repeatedly; Tick runs finished reply callbacks, passes received requests to the processing
 * callback and, when configured, relaunches the target and resends pending messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace ProcessCommunication
{
    public class ProcessCommunicationManager
    {
        private MemoryMappedFile _inputMappedFile;
        private MemoryMappedFile _outputMappedFile;
        /// <summary>
        /// Sent messages that expect a reply, keyed by guid. The input thread clears shouldWait and
        /// stores the reply data, and Tick then invokes and removes them.
        /// </summary>
        Dictionary<Guid, MessageToClient> _awaitingCallbacks = new Dictionary<Guid, MessageToClient>();
        Queue<MessageToClient> _outputMessageQueue = new Queue<MessageToClient>();
        /// <summary>
        /// Received requests with non-negative ids, waiting for Tick to pass them to the processing
        /// callback.
        /// </summary>
        Queue<MessageToClient> _outputCallbackmessagesQueue = new Queue<MessageToClient>();
        Mutex _inputMutex;
        Mutex _outputMutex;
        /// <summary>
        /// Holds messages that asked to be processed again, so they are put back only after the
        /// current drain finishes.
        /// </summary>
        Queue<MessageToClient> _tempMessageQueue = new Queue<MessageToClient>();

        Settings _settings;
        Process _targetProcess;

        string _receivedString;
        private bool _didRecievenewMessage;
        bool _appRunning;

        Queue<Guid> _guidsToRemove = new Queue<Guid>();

        /// <summary>
        /// Called by Tick for each received request; its result decides whether and when a reply is
        /// sent.
        /// </summary>
        Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> _processMessageCallback;
        Thread _inputThread;
        Thread _outputThread;
        string _name;

        bool _isTargetProcessOpen;
        private bool _debugMode;
        private bool _isConnectedToTarget;

        /// <summary>
        /// Used without null checks on every thread, so it must be set; NullLogger gives silent
        /// operation.
        /// </summary>
        public ILogger logger { get; set; }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Both sides must swap these names: what this side reads as input is what the peer
            /// writes as output.
            /// </summary>
            public string inputMappedFileName;
            public string outputMappedFileName;
            /// <summary>
            /// Enables the process lookup in Initialize and the restart logic in Tick.
            /// </summary>
            public bool reopenTargetProcessIfClosed;
            public string targetProcessName;
            public string targetProcessPath;
            public bool dontCreateWindowsUtilityProcess;
            public bool showWindowUtilityWindow;
            public bool resendOutputOnTargetOpen;
            /// <summary>
            /// Milliseconds each IO loop sleeps between polls of the mapped files and queues.
            /// </summary>
            public int sleepTimePerFrame = 10;
            /// <summary>
            /// Milliseconds that must pass since construction or the last launch before the target
            /// is checked again.
            /// </summary>
            public long delayBetweenRestartAttempt = 1000;
        }

        /// <summary>
        /// returnCallbackNow sends the message back as a reply if it has a guid.
        /// returnCallbackLaterAndDontAutoProcess drops it from Tick, so the host must call
        /// AddCallbackToTheSendingQueue itself. returnCallbackLaterAndKeepAutoProcessing passes it
        /// to the callback again on the next Tick.
        /// </summary>
        public enum MessageProcessResult
        {
            returnCallbackNow,
            returnCallbackLaterAndDontAutoProcess,
            returnCallbackLaterAndKeepAutoProcessing
            // dont send callback but auto process again
        }

        /// <summary>
        /// Started at construction, so the first target check happens only after
        /// delayBetweenRestartAttempt has elapsed.
        /// </summary>
        Stopwatch timeSinceLastRestartAttemptStopWatch = Stopwatch.StartNew();

        /// <summary>
        /// Opens or creates the two named mutexes and the 65535-byte mapped files but does not
        /// start the threads. On restart, messagesToSend is drained into the send queue in its
        /// original order.
        /// </summary>
        public void Initialize(string name, Settings settings, Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> processMessageCallback, ILogger logger, bool debugMode, Queue<MessageToClient> messagesToSend = null)
        {
            _name = name;
            _settings = settings;
            this.logger = logger;
            _processMessageCallback = processMessageCallback;
            _debugMode = debugMode;

            string inputMutexName = settings.inputMappedFileName + "_mutex";
            // Both processes derive the same mutex name from the shared file name, so the first to
            // arrive creates the mutex and the second opens it.
            if (!Mutex.TryOpenExisting(inputMutexName, out _inputMutex))
                _inputMutex = new Mutex(false, inputMutexName);

            string outputMutexName = settings.outputMappedFileName + "_mutex";
            if (!Mutex.TryOpenExisting(outputMutexName, out _outputMutex))
                _outputMutex = new Mutex(false, outputMutexName);

            if (_settings.reopenTargetProcessIfClosed)
            {
                // Attaches to an already running target by name; the field stays null if none is
                // found.
                if (_targetProcess == null)
                    _targetProcess = GetTargetProcess();
            }

            _inputMappedFile = MemoryMappedFile.CreateOrOpen(settings.inputMappedFileName, 65535);
            _outputMappedFile = MemoryMappedFile.CreateOrOpen(settings.outputMappedFileName, 65535);

            if(messagesToSend != null)
            {
                while (messagesToSend.Count > 0)
                {
                    var message = messagesToSend.Dequeue();
                    AddMessageToOutputQueue(message);
                }
            }
        }
        /// <summary>
        /// Stops and joins the IO threads and disposes the mapped files if the host never did.
        /// </summary>
        ~ProcessCommunicationManager()
        {
            Deinitialize();
        }
        public void StartRunning()
        {
            _appRunning = true;
            _inputThread = StartIOThread(_name + "_input", ProcessInput);
            _outputThread = StartIOThread(_name + "_output", ProcessOutput);

            Thread StartIOThread(string threadName, ThreadStart threadFunction)
            {
                Thread thread = new Thread(threadFunction);
                thread.Name = threadName;
                thread.Start();
                return thread;
            }
        }
        /// <summary>
        /// Only clears the flag; unlike Deinitialize, it neither waits for the threads nor releases
        /// the mapped files.
        /// </summary>
        public void StopRunning()
        {
            _appRunning = false;
        }

        /// <summary>
        /// Ends both loops and waits for them before disposing the mapped files, so no thread
        /// touches a disposed view. All queued, awaiting and received messages are discarded.
        /// </summary>
        public void Deinitialize()
        {
            _appRunning = false;
            _inputThread?.Join();
            _outputThread?.Join();
            _inputMappedFile?.Dispose();
            _outputMappedFile?.Dispose();
            _inputMappedFile = null;
            _outputMappedFile = null;
            _awaitingCallbacks.Clear();
            _outputMessageQueue.Clear();
            _outputCallbackmessagesQueue.Clear();

            _didRecievenewMessage = false;
        }
        /// <summary>
        /// Tears down the channel, then rebuilds it with the same settings and callbacks and
        /// requeues every message that was unsent or still awaiting a reply.
        /// </summary>
        public void RestartAndResendMessages()
        {
            var messagesToSend = StopAndGetRestartData();

            Initialize(_name, _settings, _processMessageCallback, logger, _debugMode, messagesToSend);
            StartRunning();
        }

        /// <summary>
        /// Called repeatedly by the host, and every reply callback and request handler runs on the
        /// calling thread. The call that relaunches the target returns early.
        /// </summary>
        public void Tick()
        {
            if (ReopenTargetProcessAndWait())
                return;

            _guidsToRemove.Clear();

            // Check if any awaiting callbacks finished waiting
            lock (_awaitingCallbacks)
            {
                // running backwards so we can remove guids while doing this loop and they won't mess with the indexes we're checking
                for (int i = _awaitingCallbacks.Count - 1; i >= 0; i--)
                {
                    var msgData = _awaitingCallbacks.ElementAt(i);
                    // ProcessOutput sets shouldWait when the request is sent, and ProcessInput
                    // clears it once the reply has been stored in data.
                    if (msgData.Value.shouldWait == false)
                    {
                        // The callback deserializes the reply now held in data, and it runs while
                        // _awaitingCallbacks is locked.
                        msgData.Value.onAnswerCallback.Invoke();
                        _guidsToRemove.Enqueue(msgData.Value.guid);
                    }
                }
                while (_guidsToRemove.Count > 0)
                    _awaitingCallbacks.Remove(_guidsToRemove.Dequeue());
            }

            // Process the queued messages
            lock (_outputCallbackmessagesQueue)
            {
                while (_outputCallbackmessagesQueue.Count > 0)
                {
                    var outMessage = _outputCallbackmessagesQueue.Dequeue();
                    MessageProcessResult result = _processMessageCallback(this, outMessage);
                    switch (result)
                    {
                        case MessageProcessResult.returnCallbackNow:
                            // Messages sent without a reply callback carry Guid.Empty, so no reply
                            // goes back for them.
                            if (outMessage.guid != Guid.Empty)
                            {
                                AddCallbackToTheSendingQueue(outMessage);
                            }
                            break;
                        case MessageProcessResult.returnCallbackLaterAndKeepAutoProcessing:
                            // Requeued only after the loop ends, because enqueuing here would keep
                            // Count above zero and the drain would never finish.
                            _tempMessageQueue.Enqueue(outMessage);
                            break;
                    }
                }

                while (_tempMessageQueue.Count > 0)
                {
                    lock (_outputCallbackmessagesQueue)
                    {
                        _outputCallbackmessagesQueue.Enqueue(_tempMessageQueue.Dequeue());
                    }
                }
            }
        }
        /// <summary>
        /// Marks the message as a reply and queues it for the output thread, which sends it with
        /// the same guid and whatever data the caller has put in it.
        /// </summary>
        public void AddCallbackToTheSendingQueue(MessageToClient outMessage)
        {
            outMessage.isCallback = true;
            lock (_outputMessageQueue)
            {
                _outputMessageQueue.Enqueue(outMessage);
            }
        }
        /// <summary>
        /// Runs on the input thread. It polls the input slot until a message appears, copies and
        /// clears it so the peer can write the next one, then routes it. Any exception is logged
        /// and ends the thread.
        /// </summary>
        public void ProcessInput()
        {

            try
            {
                while (_appRunning)
                {
                    logger.Log(_name + ": Waiting for input");

                    while (_appRunning)
                    {
                        _inputMutex.WaitOne();

                        using (var server = _inputMappedFile.CreateViewStream())
                        {
                            server.Position = 0;

                            StreamString stream = new StreamString(server);

                            // The mutex is held across the check, the read and the clear, so the
                            // peer cannot write between them.
                            _didRecievenewMessage = stream.DoesStreamContainData();
                            if (_didRecievenewMessage)
                            {
                                _receivedString = stream.ReadString();
                                stream.ClearStream();
                                // Released here because break leaves the loop before the release
                                // below.
                                _inputMutex.ReleaseMutex();
                                break;
                            }
                        }
                        _inputMutex.ReleaseMutex();
                        Thread.Sleep(_settings.sleepTimePerFrame);
                    }
                    if (_didRecievenewMessage)
                    {
                        var message = JsonConvert.DeserializeObject<MessageToClient>(_receivedString);
                        // For a reply, the matching request receives the reply payload and is
                        // released for Tick to run its callback.
                        if (message.isCallback)
                        {
                            lock (_awaitingCallbacks)
                            {
                                if (_awaitingCallbacks.ContainsKey(message.guid))
                                {
                                    _awaitingCallbacks[message.guid].shouldWait = false;
                                    _awaitingCallbacks[message.guid].data = message.data;
                                }
                                else
                                {
                                    logger.Log("received callback we're not waiting for");
                                }
                            }
                        }
                        else
                        {
                            message.isCallback = true;

                            // We got a message
                            if (message.messageId < 0)
                            {
                                switch (message.messageId)
                                {
                                    // Id -1 is sent straight back to the peer without reaching the
                                    // processing callback; other negative ids are ignored.
                                    case -1:
                                        AddCallbackToTheSendingQueue(message);
                                        break;
                                }
                            }
                            else
                            {
                                lock (_outputCallbackmessagesQueue)
                                {
                                    _outputCallbackmessagesQueue.Enqueue(message);
                                }
                            }
                        }
                    }
                    Thread.Sleep(_settings.sleepTimePerFrame);
                }
            }
            catch (Exception e)
            {
                var frame = new StackTrace(e, true).GetFrame(0);
                var line = frame.GetFileLineNumber();
                logger.LogError($"{_name}_input: {e.Message} | Line {line}");
            }
            finally
            {
                try
                {
                    // Released in case the loop failed while holding it; the exception from
                    // releasing an unowned mutex is ignored.
                    _inputMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }

            _inputThread = null;
        }

        /// <summary>
        /// Runs on the output thread and sends queued messages one at a time, each one blocking
        /// until the peer has emptied the output slot.
        /// </summary>
        void ProcessOutput()
        {

            try
            {
                while (_appRunning)
                {
                    bool messagesToSend;
                    lock (_outputMessageQueue)
                    {
                        messagesToSend = _outputMessageQueue.Count > 0;
                    }
                    if (messagesToSend)
                    {
                        MessageToClient messageToClient;

                        lock (_outputMessageQueue)
                        {
                            messageToClient = _outputMessageQueue.Dequeue();
                        }

                        if (messageToClient.onAnswerCallback != null)
                        {
                            // Registered before sending so that a reply arriving immediately finds
                            // the entry. A guid already present makes Add throw, which ends this
                            // thread.
                            messageToClient.shouldWait = true;
                            lock (_awaitingCallbacks)
                            {
                                _awaitingCallbacks.Add(messageToClient.guid, messageToClient);
                            }
                        }

                        MessageClientThreadFunction(messageToClient);
                    }

                    Thread.Sleep(_settings.sleepTimePerFrame);
                }
            }
            catch (Exception e)
            {
                var frame = new StackTrace(e, true).GetFrame(0);
                var line = frame.GetFileLineNumber();
                logger.LogError($"{_name}_output: {e.Message} | Line {line}");
            }
            finally
            {
                try
                {
                    _inputMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }

            _outputThread = null;
        }
        /// <summary>
        /// With a callback, a fresh guid links the reply. The closure later decodes message.data,
        /// which by then holds the reply payload instead of the request.
        /// </summary>
        public void SendMessage<OutputDataType, CallbackDataType>
            (int commandID, OutputDataType messageData, Action<CallbackDataType> onAnswerCallback = null)
        {
            var message = new MessageToClient();
            message.messageId = commandID;

            message.data = JsonConvert.SerializeObject(messageData);
            if (onAnswerCallback != null)
            {
                message.guid = Guid.NewGuid();
                message.onAnswerCallback = () => { onAnswerCallback(JsonConvert.DeserializeObject<CallbackDataType>(message.data)); };
            }
            AddMessageToOutputQueue(message);
        }

        private void AddMessageToOutputQueue(MessageToClient message)
        {
            lock (_outputMessageQueue)
            {
                _outputMessageQueue.Enqueue(message);
            }
        }

        /// <summary>
        /// Retries after 16 ms on failure. With the default three retries, a message gets at most
        /// four attempts before it is dropped with only the logged error.
        /// </summary>
        void MessageClientThreadFunction(MessageToClient message, int retriesLeft = 3)
        {
            try
            {
                logger.Log(_name + ": sending message to target");
                SendMessageToTarget(_outputMappedFile, JsonConvert.SerializeObject(message));
            }
            catch (Exception e)
            {
                var frame = new StackTrace(e, true).GetFrame(0);
                var line = frame.GetFileLineNumber();
                logger.LogError($"{_name}: {e.Message} | Line {line}");

                if (retriesLeft > 0)
                {
                    retriesLeft--;

                    // delay a bit and retry (but not under mutex to avoid deadlock)
                    Thread.Sleep(16);
                    try
                    {
                        _outputMutex.ReleaseMutex();
                    }
                    catch 
                    {
                        
                    }
                    MessageClientThreadFunction(message, retriesLeft);
                }
            }
            finally
            {
                try
                {
                    _outputMutex.ReleaseMutex();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Returns true only on the Tick that restarted the channel. It returns false if the target
        /// is alive or unreadable, or if the delay has not yet passed.
        /// </summary>
        bool ReopenTargetProcessAndWait()
        {
            if (!_settings.reopenTargetProcessIfClosed)
                return false;


            if (timeSinceLastRestartAttemptStopWatch.IsRunning && timeSinceLastRestartAttemptStopWatch.ElapsedMilliseconds < _settings.delayBetweenRestartAttempt)
                return false;

            bool isTargetProcessClosed = false;

            try
            {
                // HasExited can throw for processes this one did not start, and that case counts
                // as still open.
                isTargetProcessClosed = _targetProcess == null || _targetProcess.HasExited;
            }
            catch (Exception)
            {
            }

            if (isTargetProcessClosed)
            { 
                // The channel is reset and pending messages are requeued before the new target is
                // launched.
                RestartAndResendMessages();
                OpenTargetProcess();
                return true;
            }

            return false;
        }
        /// <summary>
        /// Restarts the delay timer even when no process is launched, so the next check waits a
        /// full delayBetweenRestartAttempt.
        /// </summary>
        void OpenTargetProcess()
        {
            timeSinceLastRestartAttemptStopWatch.Restart();

            if(_settings.dontCreateWindowsUtilityProcess == false)
            {
                _targetProcess = new Process();
                _targetProcess.StartInfo.FileName = _settings.targetProcessPath;
                _targetProcess.StartInfo.UseShellExecute = _settings.showWindowUtilityWindow;
                _targetProcess.StartInfo.CreateNoWindow = !_settings.showWindowUtilityWindow;
                _targetProcess.Start();
                _isTargetProcessOpen = true;
            }
        }
        
        /// <summary>
        /// Writes a zero length to both slots under their mutexes, marking them empty, so any
        /// unread message is lost.
        /// </summary>
        public void ClearInputOutputMappedFiles()
        {
            _inputMutex.WaitOne();

            using (var server = _inputMappedFile.CreateViewStream())
            {
                StreamString stream = new StreamString(server);
                stream.ClearStream();
            }

            _inputMutex.ReleaseMutex();

            _outputMutex.WaitOne();

            using (var server = _outputMappedFile.CreateViewStream())
            {
                StreamString stream = new StreamString(server);
                stream.ClearStream();
            }

            _outputMutex.ReleaseMutex();

        }

        /// <summary>
        /// Waits until the peer has emptied the slot, then writes. If _appRunning turns false
        /// first, it returns without writing.
        /// </summary>
        private void SendMessageToTarget(MemoryMappedFile memoryMappedFile, string serializedMessage)
        {
            while (_appRunning)
            {
                _outputMutex.WaitOne();

                using (var server = memoryMappedFile.CreateViewStream())
                {
                    StreamString stream = new StreamString(server);

                    if (stream.DoesStreamContainData() == false)
                    {
                        stream.WriteString(serializedMessage);
                        _outputMutex.ReleaseMutex();
                        break;
                    }
                }
                _outputMutex.ReleaseMutex();
                Thread.Sleep(_settings.sleepTimePerFrame);
            }
        }

        /// <summary>
        /// Collects messages awaiting replies first, then those not yet sent, keeping their
        /// callbacks. Received requests that Tick has not handled are not included.
        /// </summary>
        public Queue<MessageToClient> StopAndGetRestartData(bool stop = true)
        {
            logger.Log(_name + ": Stopping and getting restart data");
            Queue<MessageToClient> result = new Queue<MessageToClient>();

            lock (_awaitingCallbacks)
            {
                lock (_outputMessageQueue)
                {
                    foreach (var message in _awaitingCallbacks)
                    {
                        logger.Log($"_awaitingCallbacks: {message.Value}");
                        result.Enqueue(message.Value);
                    }
                    foreach (var message in _outputMessageQueue)
                    {
                        logger.Log($"_outputMessageQueue: {message}");
                        result.Enqueue(message);
                    }
                }
            }

            if(stop)
                Deinitialize();
            return result;
        }

        /// <summary>
        /// Returns the first running process with the configured name whose main module can be
        /// read; any process that throws during inspection is skipped.
        /// </summary>
        Process GetTargetProcess()
        {
            string targetProcessName = _settings.targetProcessName;
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    if (process.HasExited)
                        continue;
                    if (process.ProcessName != targetProcessName)
                        continue;
                    if (process.MainModule == null)
                        continue;
                    return process;
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
