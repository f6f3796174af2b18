/*
 * Round-trips a string through StreamString on a fresh memory-mapped view, reading it back both
 * directly and through BeginRead's callback, and checks that only ClearStream empties the view.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class StreamStringTests
    {
        [Fact]
        public void WrittenStringIsReadBackUntilTheStreamIsCleared()
        {
            using (var map = MemoryMappedFile.CreateOrOpen("stream_" + Guid.NewGuid(), 1024))
            using (var view = map.CreateViewStream())
            {
                var stream = new StreamString(view);
                Assert.False(stream.DoesStreamContainData());

                // The accented letter makes the round trip cover a character outside ASCII.
                stream.WriteString("héllo");
                // Position goes back to the start before each read, since writing moved it past
                // the string.
                view.Position = 0;
                Assert.Equal("héllo", stream.ReadString());
                view.Position = 0;
                string read = null;
                var done = new ManualResetEventSlim();
                stream.BeginRead(result => { read = result; done.Set(); });
                // The result comes through the callback, so the test waits on an event, failing
                // after five seconds.
                Assert.True(done.Wait(5000));
                Assert.Equal("héllo", read);

                Assert.True(stream.DoesStreamContainData());
                stream.ClearStream();
                Assert.False(stream.DoesStreamContainData());
            }
        }
    }
}
