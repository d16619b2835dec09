/*
 * Plain unsigned counter with no bounds checks. The default value starts at zero.
 */
namespace SoftReferenceableAssets
{
    public struct ReferenceCounter
    {
        private uint m_value;

        public ReferenceCounter(uint startValue)
        {
            m_value = startValue;
        }

        public void Increment()
        {
            ++m_value;
        }

        public void Decrement()
        {
            --m_value;
        }

        public uint Value { get { return m_value; } }
    }
}
