/*
 * Extension methods that attach soft references to a GameObject's reference holder, adding a
 * ReferenceHolder component when the object has none. The references are then released when the
 * object is destroyed. TransferReference takes a new reference through the holder and then drops
 * the caller's, so the count is unchanged overall.
 */
using UnityEngine;

namespace SoftReferenceableAssets
{

	public static class GameObjectExtentions
	{
		public static void TransferReference(this GameObject instance, SoftReference<GameObject> asset)
		{
			var referenceHolder = instance.GetReferenceHolder();

			if (referenceHolder != null)
				referenceHolder.HoldReferenceTo(asset);

			asset.Release();
		}

		public static void HoldReferenceTo(this GameObject instance, SoftReference<GameObject> asset)
		{
			var referenceHolder = instance.GetReferenceHolder();

			if (referenceHolder != null)
				referenceHolder.HoldReferenceTo(asset);
		}
		
		public static IReferenceHolder? GetReferenceHolder(this GameObject instance)
		{
			// An existing IReferenceHolder of any type is reused before a new component is added.
			if (instance.TryGetComponent(out IReferenceHolder referenceHolder))
				return referenceHolder;
			
			var component = instance.AddComponent<ReferenceHolder>();

			if (component == null)
			{
				Debug.LogError("Failed to get or add reference holder!");
				return null;
			}

			return component;
		}
	}
}
