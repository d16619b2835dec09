using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoftReferenceableAssets
{
}
