namespace MelneRia.Utils
{
    /// <summary>
    /// Burn から渡される HRESULT の判定
    /// </summary>
    public static class Hresult
    {
        public static bool Succeeded(int status)
        {
            return status >= 0;
        }
    }
}
