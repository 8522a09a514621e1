/*
 * Sends "set view" commands for the requested view and keeps FocusedView up to date from "current
 * view changed" events.
 */
using System;

namespace Zalbevan.AbletonPlugin
{
    public class AbletonViewControl : IAbletonViewControl
    {
        private readonly IAbletonEventListener _eventListener;

        private readonly IAbletonCommandSender _commandSender;

        public AbletonView FocusedView { get; private set; }

        public AbletonViewControl(IAbletonEventListener eventListener, IAbletonCommandSender commandSender)
        {
            this._eventListener = eventListener;
            this._commandSender = commandSender;
            this._eventListener.EventReceived += this.EventReceivedCallback;
        }

        public void SetView(AbletonView view)
        {
            // NotesAndArranger becomes "Arranger", NotesAndSession becomes "Session", and any
            // other view is sent by its enum name.
            var viewStr = view == AbletonView.NotesAndArranger ? "Arranger"
                : view == AbletonView.NotesAndSession ? "Session"
                : view.ToString();
            this._commandSender.Send(new AbletonCommand("set view", new[] { viewStr }));
        }

        private void EventReceivedCallback(object sender, AbletonEvent abletonEvent)
        {
            if (abletonEvent.EventName == "current view changed")
            {
                // Enum.Parse is case-sensitive here and throws if the first argument names no
                // AbletonView member.
                this.FocusedView = (AbletonView)Enum.Parse(typeof(AbletonView), abletonEvent.Args[0]);
            }
        }
    }
}
