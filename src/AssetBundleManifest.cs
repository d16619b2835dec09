using UnityEngine;

namespace SoftReferenceableAssets
{
}
