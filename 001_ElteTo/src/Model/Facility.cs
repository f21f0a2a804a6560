namespace ElteTo.Model
{
    /// <summary>
    /// 施設クラス
    /// </summary>
    public class Facility
    {
        /// <summary>
        /// 施設ID
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 施設名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 本文
        /// </summary>
        public string body { get; set; }
    }
}
