namespace Zalbevan
{
    using System;

    /// <summary>
    /// A console program's command line: the command (the first argument that is no option) and the
    /// options "-name=value" (or "--name=value"; names ignore case).
    /// </summary>
    public class CommandLine
    {
        private readonly DictionaryNoCase<String> _options = new DictionaryNoCase<String>();

        public CommandLine(String[] args)
        {
            foreach (var arg in args ?? new String[0])
            {
                if (arg.StartsWith("-"))
                {
                    var nameValue = arg.TrimStart('-').SplitByFirst('=');
                    this._options[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : String.Empty;
                }
                else if (this.Command == null)
                {
                    this.Command = arg;
                }
            }
        }

        public Boolean HasCommand => !String.IsNullOrEmpty(this.Command);

        public String Command { get; }

        /// <summary>
        /// Returns the option's value ("" for an option given without one), or null when it is not given.
        /// </summary>
        public String GetOptionValue(String name) => this._options.TryGetValue(name, out var value) ? value : null;
    }
}
