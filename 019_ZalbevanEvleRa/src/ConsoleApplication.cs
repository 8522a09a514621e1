namespace Zalbevan
{
    using System;

    /// <summary>
    /// A console program that runs one command per start, given as "program command -name=value ...",
    /// and returns its exit code, where 0 means success.
    /// </summary>
    public abstract class ConsoleApplication
    {
        protected ConsoleApplication(String[] args)
        {
            this.CommandLine = new CommandLine(args);
        }

        /// <summary>
        /// The command and options of the command line.
        /// </summary>
        public CommandLine CommandLine { get; }

        /// <summary>
        /// Full path of the program's executable file (the assembly of the application class).
        /// </summary>
        public String ExecutableFilePath => this.GetType().Assembly.Location;

        /// <summary>
        /// Runs the command; returns its exit code.
        /// </summary>
        public Int32 Run()
        {
            try
            {
                return this.Execute();
            }
            catch (Exception ex)
            {
                return this.Error(-1, "Unexpected error", ex);
            }
        }

        protected virtual Int32 Execute() => this.Help();

        /// <summary>
        /// Prints how options are written; returns 0.
        /// </summary>
        protected virtual Int32 Help()
        {
            this.WriteLine("Options are written as -name=value");
            return 0;
        }

        /// <summary>
        /// Reports a required option that the command line lacks; returns 1.
        /// </summary>
        protected Int32 MissingOption(String name) => this.Error(1, $"Missing option '-{name}'");

        /// <summary>
        /// Reports an option with a value that is not valid; returns 1.
        /// </summary>
        protected Int32 InvalidOption(String name) => this.Error(1, $"Invalid option '-{name}': '{this.CommandLine.GetOptionValue(name)}'");

        /// <summary>
        /// Prints and traces the error; returns its code.
        /// </summary>
        protected Int32 Error(Int32 code, String message, Exception exception = null)
        {
            Tracer.Error($"Error {code}: {message}", exception);
            this.WriteLine(exception == null ? $"Error {code}: {message}" : $"Error {code}: {message}: {exception.Message}");
            return code;
        }

        /// <summary>
        /// Ends the program with the exit code.
        /// </summary>
        protected void Halt(Int32 code) => Environment.Exit(code);

        protected void WriteLine(String text) => Console.WriteLine(text);
    }
}
