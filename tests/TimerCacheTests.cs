/*
 * Checks TimerCache<T>.Get(seconds, factory). The factory runs on first use, once GetTime is more
 * than the given seconds old, or when Data is null. Otherwise the stored value is returned
 * unchanged.
 */
using RALVAVEX.Root.Http.Base;
using System;
using Xunit;

namespace Tests
{
    public class TimerCacheTests
    {
        [Fact]
        public void ValueIsReusedUntilItAgesOrIsNull()
        {
            var cache = new TimerCache<string>();

            Assert.Equal("first", cache.Get(60, () => "first"));
            Assert.Equal("first", cache.Get(60, () => "second"));

            // Setting the fetch time 61 seconds back puts it past the 60-second limit, so the
            // third factory runs.
            cache.GetTime = DateTime.UtcNow.AddSeconds(-61);
            Assert.Equal("third", cache.Get(60, () => "third"));

            cache.Data = null;
            Assert.Equal("fourth", cache.Get(60, () => "fourth"));
        }

        [Fact]
        public void FirstGetOfAValueTypeCallsTheFactory()
        {
            // A value type starting at default 0 still counts as not yet fetched.
            Assert.Equal(5, new TimerCache<int>().Get(60, () => 5));
        }

        [Fact]
        public void ThrowingFactoryLeavesTheOldValueAndTime()
        {
            var cache = new TimerCache<string>();
            cache.Get(60, () => "kept");
            var fetched = cache.GetTime.AddSeconds(-61);
            cache.GetTime = fetched;

            // A throwing factory leaves Data and GetTime as they were, so the next Get tries
            // again.
            Assert.Throws<InvalidOperationException>(() => cache.Get(60, () => throw new InvalidOperationException()));
            Assert.Equal("kept", cache.Data);
            Assert.Equal(fetched, cache.GetTime);
        }
    }
}
