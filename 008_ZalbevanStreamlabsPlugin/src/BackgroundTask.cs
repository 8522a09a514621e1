namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Work that runs on a task of its own, off the caller's thread; its failure is traced.
    /// </summary>
    public class BackgroundTask
    {
        private readonly Action work;
        private Task task;

        public BackgroundTask(Action work) => this.work = work;

        public void Start()
        {
            this.task = Task.Run(() =>
            {
                try
                {
                    this.work();
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"{Constants.LogHeader} Background task failed");
                }
            });
        }

        /// <summary>
        /// Waits for the work to end, up to the timeout.
        /// </summary>
        public void Stop(Int32 timeoutMilliseconds = 1000) => this.task?.Wait(timeoutMilliseconds);
    }
}
