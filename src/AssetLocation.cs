using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace SoftReferenceableAssets
{
}
