/*
 * Fetches the store's payment configuration from the platform and replaces the local interface
 * files with a downloaded package. GetShopAuth sends the client id as a request header. On success
 * it copies the returned settings into the shared static CyreraOption. When resultCode is below 1
 * it instead blanks the secret key, remaining amount, restfuls and pay files.
 * DownloadRestfulsFiles backs up the dll and json files from shopPayer into packBak, then
 * downloads a zip for the given version. It decompresses the zip into payPack, deletes the zip,
 * and copies the dll and json files from payPack back over shopPayer.
 */
using Cyrera.Core;
using System;
using System.IO;
using System.Net.Http;

namespace Cyrera.ShopServices
{
    [InjectionServiceAttribute]
    public class ShopAuthFileService : IShopAuthFileService
    {
        public ShopAuthFileService()
        {
        }

        /// <summary>
        /// 获取门店授权支付配置
        /// </summary>
        /// <param name="shopClientId">门店系统的客户端ID</param>
        /// <returns></returns>
        public VMResult<VMShopAuth> GetShopAuth(string shopClientId)
        {
            HttpResponseMessage result = HttpClientHelper.Get(CyreraOption.PlatformUrl + "shopauth/shoprestfuls", client =>
            {
                client.DefaultRequestHeaders.Add("clientId", shopClientId);
            });
            VMResult<VMShopAuth> vmResult = HttpClientHelper.CheckMessage<VMShopAuth>(result);
            // ShopAuthTime is stamped on every successful call, including the maintenance case.
            // Nothing in CyreraOption changes when the request fails.
            if (vmResult.result)
            {
                CyreraOption.ShopAuthTime = DateTime.Now;
                // A resultCode of 0 or below takes the maintenance branch, where VersionCurrent,
                // VersionStable and ShopMAC keep their previous values.
                if (vmResult.resultCode < 1)
                {
                    //系统维护,清空支付配置
                    CyreraOption.SecretKey = "";
                    CyreraOption.RemainingAmount = default(decimal);
                    CyreraOption.ShopRestfuls = null;
                    CyreraOption.ShopPayFiles = null;
                }
                else
                {
                    //正常获取支付接口配置
                    CyreraOption.VersionCurrent = vmResult.data.VersionLatest;
                    CyreraOption.VersionStable = vmResult.data.VersionStable;
                    CyreraOption.SecretKey = vmResult.data.SecretKey;
                    CyreraOption.RemainingAmount = vmResult.data.RemainingAmount;
                    CyreraOption.ShopRestfuls = vmResult.data.ShopRestfuls;
                    CyreraOption.ShopPayFiles = vmResult.data.ShopPayFiles;
                    CyreraOption.ShopMAC = vmResult.data.ShopMAC;
                }
            }
            return vmResult;
        }

        /// <summary>
        /// 下载接口文件更新包
        /// </summary>
        /// <param name="shopClientId">客户端ID</param>
        /// <param name="versionNo">客户端当前版本号，为0更新到最新版本</param>
        public void DownloadRestfulsFiles(string shopClientId, float versionNo = 0F)
        {
            //备份dll,json 文件
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "shopPayer\\", CyreraOption.ServiceFolder + "packBak\\", "*.dll");
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "shopPayer\\", CyreraOption.ServiceFolder + "packBak\\", "*.json");
            //从网络下载文件zip到根目录
            bool result = HttpClientHelper.DownloadFile(CyreraOption.PlatformUrl + "shopauth/downloadzip?versionNo=" + versionNo,
                CyreraOption.ServiceFolder + "payPack.zip", httpClient =>
                {
                    httpClient.DefaultRequestHeaders.Add("clientId", shopClientId);
                });
            // A failed download throws before anything is decompressed or copied. shopPayer still
            // holds its current files, and packBak holds the copies made just above.
            if (!result)
                throw new HttpRequestException("下载接口文件更新包失败");
            //解压文件到payPack
            GZipStreamHelper.Decompress(CyreraOption.ServiceFolder + "payPack.zip", CyreraOption.ServiceFolder + "payPack\\");

            //删除下载文件
            File.Delete(CyreraOption.ServiceFolder + "payPack.zip");
            //拷贝dll,json到shopPayer
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "payPack\\", CyreraOption.ServiceFolder + "shopPayer\\", "*.dll");
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "payPack\\", CyreraOption.ServiceFolder + "shopPayer\\", "*.json");
        }
    }
}
