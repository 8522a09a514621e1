/*
 * Caches the state of seven mixer channels plus a master channel and relays toggle and fader
 * requests for them over the control surface connection. Init must be called before Update,
 * because Update sends its request through the stored connection. Update clears the cache, asks
 * the control surface for all channels and rebuilds the cache from the '|'-separated reply. The
 * toggle and fader methods find a cached channel by its one-based id, send the request using the
 * channel's Id, and store the returned value in that channel. Parameter lists for the plugin's
 * actions are built on first use and kept.
 */
using System;
using System.Collections.Generic;

namespace Zalbevan.AuditionPlugin
{
    public class MixerChannels
    {
        #region Members

        private ControlSurfaceConnection _controlSurfaceConnection;
        /// <summary>
        /// Number of ordinary channels. The cache and the fader and toggle lists each add one more
        /// slot for the master.
        /// </summary>
        private const Int32 ChannelCount = 7;
        private PluginActionParameter[] _changeChannelFaderValueParameters;
        /// <summary>
        /// Number of per-channel states, in the order mute, solo, record arm, input monitor,
        /// polarity reverse and pre-render. This order matches both the States indices and the
        /// toggle labels.
        /// </summary>
        private const Int32 ChannelStateCount = 6;
        private PluginActionParameter[] _toggleChannelStateParameters;

        /// <summary>
        /// One channel as last reported by the control surface. The boolean properties read States
        /// slots 0 to 5 in order, and any nonzero value counts as set.
        /// </summary>
        private class MixerChannel
        {
            public Int32[] States { get; } = new Int32[ChannelStateCount];
            public Int32 Id { get; set; }
            public String Name { get; set; }
            public Boolean IsMute => States[0] != 0;
            public Boolean IsSolo => States[1] != 0;
            public Boolean IsResord => States[2] != 0;
            public Boolean IsInputMonito => States[3] != 0;
            public Boolean IsInvertPhase => States[4] != 0;
            public Boolean IsPreRender => States[5] != 0;
            public Double Volume { get; set; }
            public Int32 Flags { get; set; }
            public Int32 PanType { get; set; }
            public Double[] SubChannelVolumes { get; set; }

            /// <summary>
            /// The passed states array replaces the default one; Update always passes six entries.
            /// </summary>
            public MixerChannel(Int32 id, String name, Int32[] states, Double volume, Int32 flags, Int32 panType, Double[] subChannelVolumes)
            {
                Id = id;
                Name = name;
                States = states;
                Volume = volume;
                Flags = flags;
                PanType = panType;
                SubChannelVolumes = subChannelVolumes;
            }
        }

        /// <summary>
        /// Slots 0 to 6 hold channels 0 to 6 of the reply, and slot 7 holds the master, which the
        /// reply lists with index -1. Slots without a channel stay null.
        /// </summary>
        private MixerChannel[] _channels = new MixerChannel[ChannelCount + 1];
        #endregion

        #region Update()
        public void Init(ControlSurfaceConnection controlSurfaceConnection)
        {
            _controlSurfaceConnection = controlSurfaceConnection;
        }

        public void Update()
        {
            // Clearing first means a channel that is missing from the reply stays null, and
            // GetChannel refuses commands for it.
            Reset();
            const Int32 waitResponseMs = 5000;

            var data = _controlSurfaceConnection.SendAndReceive("GetParameters|MixerChannels", waitResponseMs);
            var lines = data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (var l = 0; l < lines.Length; ++l)
            {
                var line = lines[l];
                void InvalidLine() { Tracer.Warning("Invalid line: '" + line + "'"); }

                // The fields are slot index, Id, name, comma-separated states, volume, flags, pan
                // type, meter count, then that many meter values. For example, "0|12|Track
                // 1|1,0,0,0,0,0|-3.5|0|0|2|-10|-12" has 8 + 2 = 10 fields and fills slot 0 with a
                // muted channel.
                var items = line.SplitCsv('|');

                // A line with fewer than eight fields, or with another number of meter values than
                // its meter count, is invalid and skipped.
                if (false
                    || items.Length < 8
                    || !Int32.TryParse(items[0], out var channelIndex)
                    || !Int32.TryParse(items[1], out var id)
                    || !items[4].TryParseDouble(out var volume)
                    || !Int32.TryParse(items[5], out var flags)
                    || !Int32.TryParse(items[6], out var panType)
                    || !Int32.TryParse(items[7], out var metringChannels)
                    || items.Length != (8 + metringChannels)
                    )
                {
                    InvalidLine();
                    continue;
                }

                // An index of 7 or more has no slot and is dropped without a warning.
                if (channelIndex >= ChannelCount)
                    continue;

                // Exactly six comma-separated states are required. Only the text "1" counts as
                // set, so "0", "true" or an empty field all store 0.
                var states = items[3].SplitCsv(',');
                if (states.Length != ChannelStateCount)
                {
                    InvalidLine();
                    continue;
                }

                var channelStates = new Int32[states.Length];
                for (var s = 0; s < channelStates.Length; s++)
                    channelStates[s] = states[s].Equals("1") ? 1 : 0;

                var subChannelVolumes = new Double[metringChannels];
                for (var i = 0; i < metringChannels; i++)
                {
                    // A meter value that fails to parse is logged but leaves 0 in its slot, and
                    // the channel is still stored.
                    if (items[8 + i].TryParseDouble(out var subChannelVolume))
                        subChannelVolumes[i] = subChannelVolume;
                    else
                        InvalidLine();
                }

                var mixerChannel = new MixerChannel(id, items[2], channelStates, volume, flags, panType, subChannelVolumes);
                // Index -1 maps to the master slot 7; every other index keeps its own slot.
                var index = -1 == channelIndex ? ChannelCount : channelIndex;
                _channels[index] = mixerChannel;
            }
        }

        public void Reset()
        {
            for (var i = 0; i < _channels.Length; ++i)
                _channels[i] = null;
        }

        /// <summary>
        /// Turns a one-based id into a slot: "1" gives slot 0 and "8" gives the master slot 7. An
        /// unparsable or out-of-range id is logged, while an empty slot returns false without a
        /// message.
        /// </summary>
        private Boolean GetChannel(String parameter, out MixerChannel mixerChannel)
        {
            if (Int32.TryParse(parameter, out var index))
            {
                index--;

                if (index >= 0 && index <= ChannelCount)
                {
                    mixerChannel = _channels[index];
                    return mixerChannel != null;
                }
            }

            Tracer.Warning("Invalid channel '" + parameter + "'");
            mixerChannel = null;
            return false;
        }
        #endregion

        #region Volume Control

        public PluginActionParameter[] GetChangeChannelFaderValueParameters()
        {
            if (_changeChannelFaderValueParameters == null)
            {
                _changeChannelFaderValueParameters = new PluginActionParameter[ChannelCount + 1];
                for (var i = 0; i < ChannelCount; ++i)
                    _changeChannelFaderValueParameters[i] = new PluginActionParameter($"{i + 1}", $"Change Channel {i + 1} Volume", "Channel Volume");

                // The last entry, id "8", reaches the master slot through GetChannel.
                _changeChannelFaderValueParameters[ChannelCount] = new PluginActionParameter($"{ChannelCount + 1}", $"Change Master Channel Volume", "Channel Volume");
            }
            return _changeChannelFaderValueParameters;
        }

        public void ChangeChannelFaderValue(String parameter, Int32 diff)
        {
            const Int32 waitResponseMs = 5000;

            // diff is sent unchanged together with the channel's Id. The cached Volume is replaced
            // only when the reply parses as a number; otherwise it keeps its old value.
            if (GetChannel(parameter, out var channel)
                && _controlSurfaceConnection.SendAndReceive($"MixerSuite|ChangeChannelFaderValue|{channel.Id}|{diff}", waitResponseMs).TryParseDouble(out var newVolume)
                )
            {
                channel.Volume = newVolume;
            }
        }

        public void ResetChannelFaderValue(String parameter)
        {
            const Int32 waitResponseMs = 5000;

            // Sends an absolute set to 0.0 instead of a relative change, then stores the returned
            // volume the same way.
            if (GetChannel(parameter, out var channel)
                && _controlSurfaceConnection.SendAndReceive($"MixerSuite|SetChannelFaderValue|{channel.Id}|0.0", waitResponseMs).TryParseDouble(out var newVolume)
                )
            {
                channel.Volume = newVolume;
            }
        }
        #endregion

        #region Toggle Channel States

        public PluginActionParameter[] GetToggleChannelStateParameters()
        {
            // Builds 6 × 8 = 48 entries grouped by state, with ids "<slot>_<state>". For example,
            // "3_1" toggles solo on channel 3 and "8_0" toggles mute on the master.
            if (_toggleChannelStateParameters == null)
            {
                var channelStateParameters = new List<PluginActionParameter>();

                var channelStates = new[] { "Mute", "Solo", "Armed For Record", "Monitor Input", "Polarity Reverse", "Pre-render" };

                for (var channelStateIndex = 0; channelStateIndex < ChannelStateCount; ++channelStateIndex)
                {
                    var channelState = channelStates[channelStateIndex];

                    for (var channelIndex = 1; channelIndex <= ChannelCount; ++channelIndex)
                        channelStateParameters.Add(new PluginActionParameter($"{channelIndex}_{channelStateIndex}", $"Toggle Channel {channelIndex} {channelState} State", "Channel States"));

                    channelStateParameters.Add(new PluginActionParameter($"{ChannelCount + 1}_{channelStateIndex}", $"Toggle Master Channel {channelState} State", "Channel States"));
                }

                _toggleChannelStateParameters = channelStateParameters.ToArray();
            }

            return _toggleChannelStateParameters;
        }

        public void ToggleChannelState(String parameter)
        {
            const Int32 waitResponseMs = 5000;

            var param = parameter.SplitCsv('_');

            // The id needs two '_'-separated parts: an id that GetChannel accepts and a state
            // index from 0 to 5. Anything else is logged and nothing is sent.
            if (2 == param.Length
                && GetChannel(param[0], out var channel)
                && Int32.TryParse(param[1], out var channelStateIndex)
                && 0 <= channelStateIndex
                && channelStateIndex < ChannelStateCount
                )
            {
                // The reply is the new state as an integer and overwrites the cached slot. A reply
                // that is not an integer leaves the cache unchanged.
                if (Int32.TryParse(_controlSurfaceConnection.SendAndReceive($"MixerSuite|ToggleChannelState|{channel.Id}|{channelStateIndex}", waitResponseMs), out var newState))
                {
                    channel.States[channelStateIndex] = newState;
                }
            }
            else
            {
                Tracer.Warning("Invalid parameter: '" + parameter + "'");
            }
        }
        #endregion
    }
}
