// Stand-in for MelonLoader's MelonMod (not the real loader): the callbacks the host calls and the mod's logger.
namespace MelonLoader
{
    public partial class MelonMod
    {
        private MelonLogger.Instance _logger;

        public MelonLogger.Instance LoggerInstance
        {
            get => _logger ??= new MelonLogger.Instance(MelonLogger.NameOf(GetType().Assembly) ?? GetType().Name);
            set => _logger = value;
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnApplicationQuit() { }
    }
}
