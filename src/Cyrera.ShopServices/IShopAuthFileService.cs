using Cyrera.Core;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// Fetches the shop's payment configuration from the platform and installs downloaded interface
    /// file packages for a client.
    /// </summary>
    public interface IShopAuthFileService
    {
        /// <summary>
        /// 获取门店授权支付配置
        /// </summary>
        /// <param name="shopClientId">门店系统的客户端ID</param>
        /// <returns></returns>
        VMResult<VMShopAuth> GetShopAuth(string shopClientId);

        /// <summary>
        /// 下载接口文件更新包
        /// </summary>
        /// <param name="shopClientId">客户端ID</param>
        /// <param name="versionNo">客户端当前版本号，为0更新到最新版本</param>
        void DownloadRestfulsFiles(string shopClientId, float versionNo = 0F);
    }
}
