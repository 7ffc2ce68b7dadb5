namespace Cyrera.Core
{
    /// <summary>
    /// 日志上传状态，0 为已上传
    /// </summary>
    public enum UploadState : short
    {
        /// <summary>
        /// 未上传
        /// </summary>
        Un = 1,
        /// <summary>
        /// 处理中
        /// </summary>
        Processing = 2
    }
}
