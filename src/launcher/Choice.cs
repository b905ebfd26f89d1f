using System;

namespace ORBTrader.Launcher
{
    // One button at the foot of the launcher window: its words, what it does, and
    // whether Enter (Accept) or Escape (Cancel) presses it.
    internal sealed class Choice
    {
        private readonly Action action;

        public Choice(string text, Action action, bool accept, bool cancel)
        {
            Text = text;
            this.action = action;
            Accept = accept;
            Cancel = cancel;
        }

        public string Text { get; private set; }
        public bool Accept { get; private set; }
        public bool Cancel { get; private set; }

        public void Run()
        {
            if (action != null) action();
        }
    }
}
