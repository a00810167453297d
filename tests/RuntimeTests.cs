/*
 * Drives the generated ComputeFib and Fib chords directly from threads to pin down channel and
 * handler behaviour: blocking, ordering and message consumption. Call starts a thread that invokes
 * a handler and stores its long result in the given slot. The tests then judge blocking by whether
 * Join times out. BitMask is checked on its own for how match needs every requested bit.
 */
using System.Threading;
using MCSharp;
using Xunit;

/// <summary>
/// The rules of channels and handlers that the programs rest on, through 005's generated chords:
/// ComputeFib (handler Get, channel c) and Fib (handler Get2, channels c1 and c2).
/// </summary>
public class RuntimeTests
{
    static Thread Call(handler h, long[] result, int slot)
    {
        Thread t = new Thread(() => result[slot] = (long) h.Get());
        t.Start();
        return t;
    }

    [Fact]
    public void HandlerBlocksUntilItsChannelHoldsAMessage()
    {
        ComputeFib cf = new ComputeFib();
        long[] result = new long[1];
        Thread t = Call(cf.Get, result, 0);
        // A Join that times out after 300 ms shows the caller is still blocked in Get.
        Assert.False(t.Join(300));
        cf.c.Send(5L);
        Assert.True(t.Join(5000));
        Assert.Equal(5, result[0]);
    }

    [Fact]
    public void WaitingCallersAreServedFirstComeFirstServed()
    {
        ComputeFib cf = new ComputeFib();
        long[] result = new long[3];
        Thread[] callers = new Thread[3];
        for (int i = 0; i < 3; i++)
        {
            callers[i] = Call(cf.Get, result, i);
            // Each caller waits in the handler before the next one comes.
            while (callers[i].ThreadState != ThreadState.WaitSleepJoin)
                Thread.Sleep(10);
        }
        // The callers entered Get in slot order, so sending 1, 2, 3 must fill the slots in that
        // same order.
        for (long v = 1; v <= 3; v++)
            cf.c.Send(v);
        foreach (Thread t in callers)
            Assert.True(t.Join(5000));
        Assert.Equal(new long[] { 1, 2, 3 }, result);
    }

    [Fact]
    public void JoinReturnsOnlyWhenBothChannelsHoldAMessageAndTakesOneFromEach()
    {
        Fib f = new Fib();
        long[] result = new long[2];
        f.c1.Send(1L);
        f.c1.Send(2L);
        Thread t = Call(f.Get2, result, 0);
        Assert.False(t.Join(300));
        f.c2.Send(10L);
        Assert.True(t.Join(5000));
        // Get2 took 1 from c1 and 10 from c2, leaving 2 queued in c1.
        Assert.Equal(11, result[0]);

        t = Call(f.Get2, result, 1);
        Assert.False(t.Join(300));
        f.c2.Send(20L);
        Assert.True(t.Join(5000));
        // The second call pairs the remaining 2 with 20, so the first call removed only one
        // message from c1.
        Assert.Equal(22, result[1]);
    }

    [Fact]
    public void BitMaskMatchNeedsEveryBit()
    {
        BitMask m = new BitMask();
        m.set(1);
        // set and clear take bit values: 3 is 1|2, so match(3) holds only while both bits are set.
        Assert.False(m.match(3));
        m.set(2);
        Assert.True(m.match(3));
        m.clear(1);
        Assert.False(m.match(3));
        Assert.True(m.match(2));
    }
}
