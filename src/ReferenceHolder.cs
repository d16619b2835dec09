/*
 * Component that keeps soft references alive for as long as its GameObject exists. Each
 * HoldReferenceTo takes a reference and records it, and a release removes one matching entry.
 * OnDestroy releases everything still held. The list is created on the first hold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public class ReferenceHolder : MonoBehaviour, IReferenceHolder
    {
        private List<IReferenceCounted> m_heldReferences;

        public void HoldReferenceTo(IReferenceCounted reference)
        {
            reference.HoldReference();
            if(m_heldReferences == null)
            {
                m_heldReferences = new List<IReferenceCounted>(1);
            }
            m_heldReferences.Add(reference);
        }

        public void ReleaseReferenceTo(IReferenceCounted reference)
        {
            // Remove drops only the first equal entry, so a reference held twice must be released
            // twice.
            if(m_heldReferences == null || !m_heldReferences.Remove(reference))
            {
                Debug.LogError("Couldn't find reference to release!");
                return;
            }

            // The release happens only after the entry was found, so an unknown reference never
            // lowers a count.
            reference.Release();
        }

        public void ReleaseAllReferences()
        {
            if(m_heldReferences == null)
            {
                return;
            }

            foreach(IReferenceCounted reference in m_heldReferences)
            {
                reference.Release();
            }
            m_heldReferences.Clear();
        }

        private void OnDestroy()
        {
            ReleaseAllReferences();
        }
    }
}
