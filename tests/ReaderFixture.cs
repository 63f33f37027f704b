using System;
using System.Threading;
using Reader;
using Xunit;

namespace Tests
{
    /// <summary>Runs the reader stand-in on 127.0.0.1 for the tests of the "reader" collection.</summary>
    public class ReaderFixture : IDisposable
    {
        public readonly ReaderStandIn Reader = new ReaderStandIn(new ReaderSettings { Delay = 50 });

        public ReaderFixture()
        {
            Reader.Start();
        }

        public void Dispose()
        {
            Reader.Dispose();
        }

        /// <summary>Waits until the condition holds, for at most five seconds.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(20);
            return condition();
        }
    }

    [CollectionDefinition("reader")]
    public class ReaderCollection : ICollectionFixture<ReaderFixture> { }
}
