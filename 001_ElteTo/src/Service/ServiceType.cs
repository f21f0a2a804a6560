namespace ElteTo.Service
{
    /// <summary>
    /// RESTの共通サービスの種類
    /// </summary>
    public enum ServiceType
    {
        /// <summary>
        /// ServerVersion is the only kind of REST common service listed.
        /// </summary>
        ServerVersion,
    }
}
