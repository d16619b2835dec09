using UnityEngine.SceneManagement;

namespace SoftReferenceableAssets
{
}
