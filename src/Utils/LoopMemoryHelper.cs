/*
 * Sets array elements from start to start+count−1 to value, one element at a time.
 */
namespace LambdaGUI.Utils
{
    public class LoopMemoryHelper : IMemoryHelper
    {
        public void Memset(byte[] array, int start, int count, byte value)
        {
            var end = start + count;
            for (var i = start; i < end; ++i)
            {
                array[i] = value;
            }
        }
    }
}
