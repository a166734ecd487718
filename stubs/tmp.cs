namespace UnityEngine { public class _P{} } namespace UnityEngine.UI { public class _P{} } namespace UnityEngine.EventSystems { public class _P{} }
namespace UnityEngine.Events { public class _P{} } namespace UnityEngine.SceneManagement { public class _P{} } namespace UnityEngine.Networking { public class _P{} }
namespace UnityEngine.AddressableAssets { public class _P{} } namespace UnityEngine.ResourceManagement.AsyncOperations { public class _P{} } namespace UnityEngine.Rendering.PostProcessing { public class _P{} }
namespace TMPro { public class _P{} } namespace BepInEx { public class _P{} } namespace BepInEx.Configuration { public class _P{} } namespace BepInEx.Bootstrap { public class _P{} } namespace BepInEx.Logging { public class _P{} }
namespace RiskOfOptions { public class _P{} } namespace RiskOfOptions.Options { public class _P{} } namespace RiskOfOptions.OptionConfigs { public class _P{} } namespace RiskOfOptions.Components.Options { public class _P{} }
namespace R2API { public class _P{} } namespace RoR2 { public class _P{} } namespace RoR2.UI { public class _P{} } namespace RoR2.Networking { public class _P{} } namespace RoR2.Artifacts { public class _P{} }
namespace RoR2.Items { public class _P{} } namespace RoR2.Projectile { public class _P{} } namespace RoR2.Navigation { public class _P{} } namespace RoR2.CharacterAI { public class _P{} } namespace RoR2.Hologram { public class _P{} }
namespace EntityStates { public class _P{} } namespace EntityStates.Toolbot { public class _P{} } namespace EntityStates.InfiniteTowerSafeWard { public class _P{} }
