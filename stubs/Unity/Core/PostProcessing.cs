// Stand-in for the post-processing stack's volume component (draws nothing).
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed partial class PostProcessVolume : MonoBehaviour
    {
    }
}
