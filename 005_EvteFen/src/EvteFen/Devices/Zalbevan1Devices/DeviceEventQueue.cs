/*
 * Collects rotation events from encoders, dials and the wheel into a locked first-in-first-out
 * list, merging clicks per control and optionally multiplying them when the same control turns
 * quickly in succession. The three acceleration flags are read from the settings singleton at
 * construction and reloaded whenever one of their keys changes. Producers call EnqueueOrUpdate and
 * consumers poll IsEmpty and Dequeue, all of which lock the same list. Dispose detaches the
 * settings handler.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Generic;

    public class DeviceEventQueue : IDisposable
    {
        #region Private Members

        private bool _encoderAccelerationEnabled;

        private bool _dialAccelerationEnabled;

        private bool _wheelAccelerationEnabled;

        /// <summary>
        /// Tick count of the last event on a control type with acceleration enabled; it stays 0
        /// until then, so the first such event yields a huge elapsed time and no multiplier.
        /// </summary>
        private long _lastTicks;

        private readonly List<DeviceEventQueueItem> _queue = new List<DeviceEventQueueItem>();

        /// <summary>
        /// Control that produced the previous accelerated event; only a repeat of this control is
        /// multiplied.
        /// </summary>
        private DeviceControlCode _lastControlCode;

        private Boolean _disposed;

        #endregion

        public DeviceEventQueue()
        {
            // Flags are loaded before subscribing, so the queue has values even if no setting ever
            // changes.
            this.ReadOptions();

            ZalbevanSettings.Instance.SettingChanged += this.OnSettingChanged;
        }

        private void OnSettingChanged(Object sender, ZalbevanSettingsChangedEventArgs e)
        {
            // A change to the encoder, dial or wheel key triggers a reload of all three flags.
            if (e.Key.EndsWithNoCase(ZalbevanSettingsKeys.EncoderAccelerationEnabled)
                || e.Key.EndsWithNoCase(ZalbevanSettingsKeys.DialAccelerationEnabled)
                || e.Key.EndsWithNoCase(ZalbevanSettingsKeys.WheelAccelerationEnabled))
            {
                this.ReadOptions();
            }
        }

        /// <summary>
        /// Each flag defaults to true when the setting is absent.
        /// </summary>
        public void ReadOptions()
        {
            this._encoderAccelerationEnabled = ZalbevanSettings.Instance.Get(ZalbevanSettingsKeys.EncoderAccelerationEnabled, defaultValue: true);
            Tracer.Trace($"Dial acceleration enabled: {this._encoderAccelerationEnabled}");

            this._dialAccelerationEnabled = ZalbevanSettings.Instance.Get(ZalbevanSettingsKeys.DialAccelerationEnabled, defaultValue: true);
            Tracer.Trace($"Dial acceleration enabled: {this._dialAccelerationEnabled}");

            this._wheelAccelerationEnabled = ZalbevanSettings.Instance.Get(ZalbevanSettingsKeys.WheelAccelerationEnabled, defaultValue: true);
            Tracer.Trace($"Wheel acceleration enabled: {this._wheelAccelerationEnabled}");
        }

        public Boolean IsEmpty()
        {
            lock (this._queue)
            {
                return this._queue.Count == 0;
            }
        }

        public void EnqueueOrUpdate(DeviceEncoderEventArgs encoderEvent, DeviceControlModifier deviceControlModifiers)
        {
            lock (this._queue)
            {
                var deviceControlCode = (DeviceControlCode)encoderEvent.ControlId;
                
                var encoderEventClicks = encoderEvent.Clicks;
                
                // Classification is by numeric code: up to Button7 is a dial, Button8 is the
                // wheel, and anything above Button7 other than Button8 is an encoder.
                var isDial = (Int32)deviceControlCode <= (Int32)DeviceControlCode.Button7;
                var isWheel = deviceControlCode == DeviceControlCode.Button8;
                var isEncoder = !isWheel && (Int32)deviceControlCode > (Int32)DeviceControlCode.Button7;
                
                if (isEncoder && this._encoderAccelerationEnabled || isDial && this._dialAccelerationEnabled || isWheel && this._wheelAccelerationEnabled)
                {
                    var timeStamp = DateTime.Now;
                    var ticks = timeStamp.Ticks;

                    if (this._lastControlCode == deviceControlCode)
                    {
                        // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds;
                        // for example, 100 ms since the last event turns 2 clicks into 8, 150 ms
                        // turns them into 6, and 200 ms leaves 2.
                        var timeElapsed = (ticks - this._lastTicks) / 10000;
                        switch (timeElapsed)
                        {
                            case var n when n < 131:
                                encoderEventClicks *= 4;
                                break;
                            
                            case var n when n < 167:
                                encoderEventClicks *= 3;
                                break;
                        }
                    }
                    else
                    {
                        this._lastControlCode = deviceControlCode;
                    }
                    // This is updated on every accelerated event, so each interval is measured
                    // from the immediately preceding one.
                    this._lastTicks = ticks;
                }
                
                // Clicks for a control already waiting are added to its item, which keeps its
                // original modifiers and position; a new item is appended only for a control not
                // yet queued.
                foreach (var queueItem in this._queue)
                {
                    if (queueItem.ControlCode == deviceControlCode)
                    {
                        queueItem.Clicks += encoderEventClicks;
                        Tracer.Trace($"EnqueueOrUpdate Update {deviceControlCode}, {encoderEventClicks}");
                        return;
                    }
                }

                var newQueueItem = new DeviceEventQueueItem(deviceControlCode, deviceControlModifiers, encoderEventClicks);
                this._queue.Add(newQueueItem);
                
                Tracer.Trace($"EnqueueOrUpdate Enqueue {deviceControlCode}, {encoderEventClicks}");
            }
        }

        public DeviceEventQueueItem Dequeue()
        {
            lock (this._queue)
            {
                // Returns null rather than throwing when empty, so callers can poll.
                if (this._queue.Count == 0)
                {
                    return null;
                }

                // Removes from the front, so items come out in the order their controls were first
                // queued.
                var queueItem = this._queue[0];
                this._queue.RemoveAt(0);

                Tracer.Verbose($"DeviceQueueItem dequeued: {queueItem.ControlCode}, {queueItem.Clicks}");

                return queueItem;
            }
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Without this, the settings singleton's event keeps referencing this queue
                    // and calling OnSettingChanged after disposal.
                    ZalbevanSettings.Instance.SettingChanged -= this.OnSettingChanged;
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            // Das beste ist, dies hier nicht zu verändern. Trage deinen Bereinigungscode in der Dispose(bool disposing)-Methode oben ein.
            this.Dispose(disposing: true);
        }
    }
}
