namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using global::EvteFen.Devices;
    using global::EvteFen.Devices.Zalbevan1Devices;
    using Xunit;

    /// <summary>
    /// The queue that merges encoder turns and accelerates quick ones.
    /// </summary>
    public class DeviceEventQueueTests
    {
        // The first console's dials have no names: their control ids are 1 to 7.
        private const DeviceControlCode Dial1 = (DeviceControlCode)1;
        private const DeviceControlCode Dial2 = (DeviceControlCode)2;

        private static List<(DeviceControlCode Code, DeviceControlModifier Modifiers, Int32 Clicks)> Drain(DeviceEventQueue queue)
        {
            var items = new List<(DeviceControlCode, DeviceControlModifier, Int32)>();
            for (var item = queue.Dequeue(); item != null; item = queue.Dequeue())
            {
                items.Add((item.ControlCode, item.ControlModifiers, item.Clicks));
            }

            return items;
        }

        [Fact]
        public void TurnsOfOneControlMergeAndQuickOnesAccelerate()
        {
            using (var queue = new DeviceEventQueue())
            {
                // The second turn of Dial1 follows the first at once: it counts four times, and merges
                // into the queued item, which keeps its first modifiers. The second turn of Button9
                // follows another control's, so it is not accelerated, but merges as well.
                queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)DeviceControlCode.Button9, 1), DeviceControlModifier.None);
                queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)Dial1, -1), DeviceControlModifier.Shift);
                queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)Dial1, -1), DeviceControlModifier.None);
                queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)DeviceControlCode.Button9, 2), DeviceControlModifier.Shift);

                Assert.Equal(new[] { (DeviceControlCode.Button9, DeviceControlModifier.None, 1 + 2), (Dial1, DeviceControlModifier.Shift, -1 - 4) }, Drain(queue));
                Assert.True(queue.IsEmpty());
            }
        }

        [Fact]
        public void DisabledAccelerationLeavesTheClicksAsTheyAre()
        {
            ZalbevanSettings.Instance.Set(ZalbevanSettingsKeys.EncoderAccelerationEnabled, false);
            try
            {
                using (var queue = new DeviceEventQueue())
                {
                    // Changing the dial option makes the queue read all three options again.
                    ZalbevanSettings.Instance.Set(ZalbevanSettingsKeys.DialAccelerationEnabled, false);
                    queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)Dial2, 2), DeviceControlModifier.None);
                    queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)Dial2, 2), DeviceControlModifier.None);
                    queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)DeviceControlCode.Button9, 1), DeviceControlModifier.None);
                    queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)DeviceControlCode.Button9, 1), DeviceControlModifier.None);

                    Assert.Equal(new[] { (Dial2, DeviceControlModifier.None, 4), (DeviceControlCode.Button9, DeviceControlModifier.None, 2) }, Drain(queue));

                    // Changing the encoder option alone makes the queue read the options again too.
                    ZalbevanSettings.Instance.Set(ZalbevanSettingsKeys.EncoderAccelerationEnabled, true);
                    queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)DeviceControlCode.Button9, 1), DeviceControlModifier.None);
                    queue.EnqueueOrUpdate(new DeviceEncoderEventArgs((Int32)DeviceControlCode.Button9, 1), DeviceControlModifier.None);
                    Assert.Equal(new[] { (DeviceControlCode.Button9, DeviceControlModifier.None, 1 + 4) }, Drain(queue));
                }
            }
            finally
            {
                ZalbevanSettings.Instance.Set(ZalbevanSettingsKeys.EncoderAccelerationEnabled, true);
                ZalbevanSettings.Instance.Set(ZalbevanSettingsKeys.DialAccelerationEnabled, true);
            }
        }
    }
}
