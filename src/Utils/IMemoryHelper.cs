namespace LambdaGUI.Utils
{
    public interface IMemoryHelper
    {
        /// <summary>
        /// Sets count bytes of array, from start on, to value.
        /// </summary>
        void Memset(byte[] array, int start, int count, byte value);
    }
}
