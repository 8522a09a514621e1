namespace EvteFen
{
    using EvteFen = Zalbevan.EvteFen;

    /// <summary>
    /// The base of the core's managers: the native layer and the core they work with.
    /// </summary>
    public abstract class EvteFenManagerBase
    {
        protected EvteFenManagerBase(INativeApi nativeApi, EvteFen evteFen)
        {
            this.NativeApi = nativeApi;
            this.EvteFen = evteFen;
        }

        public INativeApi NativeApi { get; }

        public EvteFen EvteFen { get; }
    }
}
