/*
 * Runs both ends of the exchange in one process: each command-line argument goes from the game to
 * the utility, whose callback upper-cases it, and one ping goes along. Both managers are
 * initialized and started, ticked in turn until every answer callback has fired, then stopped and
 * deinitialized. The shared answers counter, raised by each callback, decides when the loop ends.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using ProcessCommunication;

namespace Example
{
    // The game and its utility process, both in this one process: each sends on the map the other reads.
    class Program
    {
        static void Main(string[] args)
        {
            var game = new ProcessCommunicationManager();
            var utility = new ProcessCommunicationManager();
            var gameSettings = new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_game", outputMappedFileName = "example_to_utility" };
            var utilitySettings = new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_utility", outputMappedFileName = "example_to_game" };

            game.Initialize("game", gameSettings, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, new NullLogger(), false);
            utility.Initialize("utility", utilitySettings, (manager, message) =>
            {
                // Data travels as JSON, so it is deserialized to a string, upper-cased and
                // serialized again: the argument abc arrives as "abc" and goes back as "ABC",
                // which the game's callback receives as ABC.
                message.data = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<string>(message.data).ToUpper());
                return ProcessCommunicationManager.MessageProcessResult.returnCallbackNow;
            }, new NullLogger(), false);
            game.StartRunning();
            utility.StartRunning();

            int answers = 0;
            foreach (var text in args)
                game.SendMessage<string, string>(0, text, answer => { Console.WriteLine(text + " -> " + answer); answers++; });
            // messageId -1 is a ping: the utility sends it back as it is
            game.SendMessage<string, string>(-1, "ping", answer => { Console.WriteLine("ping -> " + answer); answers++; });

            // Waits for one answer per argument plus the ping; with no arguments only the ping is
            // awaited.
            while (answers < args.Length + 1)
            {
                game.Tick();
                utility.Tick();
                Thread.Sleep(10);
            }

            game.StopRunning();
            utility.StopRunning();
            game.Deinitialize();
            utility.Deinitialize();
        }
    }
}
