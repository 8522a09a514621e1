namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Threading.Tasks;
    using NAudio.CoreAudioApi;
    using Zalbevan.StreamlabsPlugin.DynamicActions;

    /// <summary>
    /// The plug-in's adjustments on the app (mixer volume, opacities, scene steps) and on the
    /// computer's master volume, and its notification and support names.
    /// </summary>
    public partial class StreamlabsPlugin : Plugin
    {
        /// <summary>
        /// The action that the plug-in runs when the app goes, to reset the dials' icons.
        /// </summary>
        internal static readonly String ClientConnectedNotificationKeyName = "ClientConnectedNotification";

        /// <summary>
        /// How long a scene change takes: adjustments wait that long after a step of the scenes dial.
        /// </summary>
        private const Int32 SceneChangeMilliseconds = 1500;

        private String BugReportUrl => SupportUrl;

        private String HelpUrl => SupportUrl;

        /// <summary>
        /// True without a connection to the app and while a scene change is under way.
        /// </summary>
        private Boolean PluginIsBusy()
            => this.PipesApi == null
               || (StreamlabsCommon.CurrentStudioTimerChangingScene.IsRunning && StreamlabsCommon.CurrentStudioTimerChangingScene.ElapsedMilliseconds < SceneChangeMilliseconds);

        /// <summary>
        /// Reads the active scene again, whose sources the adjustments reach.
        /// </summary>
        private async Task UpdateActiveSourcesParamsAsync() => await this.PipesApi.AssignActiveSceneAsync().ConfigureAwait(false);

        /// <summary>
        /// The parameter is the mixer's resource id.
        /// </summary>
        private void ApplyAdjustmentVolumeMixer(StreamlabsPipesApi pipesApi, String parameter, Int32 diff)
            => this.ChangeAdjustmentValue(ConstantData.AdjVolumeMixer, parameter, diff);

        /// <summary>
        /// The parameter is a source parameter, "sceneId,sceneItemId,sourceId,name".
        /// </summary>
        private static void ApplyAdjustmentSourceOpacity(StreamlabsPipesApi pipesApi, String parameter, Int32 diff)
            => _ = pipesApi.ChangeOpacity(StreamlabsPipesApi.GetSceneItemByActionParameter(parameter), diff);

        /// <summary>
        /// The parameter is the app's resource id of the filter.
        /// </summary>
        private static void ApplyAdjustmentFilterOpacity(StreamlabsPipesApi pipesApi, String parameter, Int32 diff)
            => _ = pipesApi?.ChangeOpacity(parameter, diff);

        /// <summary>
        /// Makes the scene diff scenes from the active one active.
        /// </summary>
        private static void ApplyAdjustmentScenes(StreamlabsPipesApi pipesApi, Int32 diff)
        {
            var sceneId = pipesApi.GetNextSceneId(diff);
            if (sceneId != null)
            {
                pipesApi.ExecuteSlobsMethodSync(Constants.SetActiveScene, Constants.ScenesService, false, sceneId);
            }
        }

        /// <summary>
        /// Changes the volume of the default output device (Windows' CoreAudio) by diff percent.
        /// </summary>
        private static void ChangeVolumeOfMasterVolumeDevice(Int32 diff)
        {
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    var volume = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
                    volume.MasterVolumeLevelScalar = Math.Max(0f, Math.Min(1f, volume.MasterVolumeLevelScalar + diff / 100f));
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{Constants.LogHeader} Cannot change the master volume by {diff}");
            }
        }
    }
}
