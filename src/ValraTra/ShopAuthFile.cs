/*
 * Refreshes the shop's authorization from the platform into the static CyreraOption state, and
 * updates the local payment package files. Both calls identify the shop by a clientId header and
 * need PlatformUrl and ServiceFolder to end with a separator.
 */
using System;

namespace ValraTra
{
    public class ShopAuthFile
    {
        public static VMResult<VMShopAuth> GetShopAuth(string shopClientId)
        {
            System.Net.Http.HttpResponseMessage httpMessage = HttpClientHelper.Get(CyreraOption.PlatformUrl + "shopauth/shoprestfuls", (client) =>
            {
                client.DefaultRequestHeaders.Add("clientId", shopClientId);
            });
            var result = HttpClientHelper.CheckMessage<VMShopAuth>(httpMessage);
            // Nothing in CyreraOption changes when the request or the platform reports failure; a
            // successful answer always stamps the auth time.
            if (result.result)
            {
                CyreraOption.ShopAuthTime = DateTime.Now;
                // A resultCode below 1 clears the key, balance and authorized lists but keeps the
                // version numbers. Otherwise all of them are copied from data, with VersionLatest
                // going into VersionCurrent.
                if(result.resultCode<1)
                {
                    CyreraOption.SecretKey = "";
                    CyreraOption.RemainingAmount = 0;
                    CyreraOption.ShopRestfuls = null;
                    CyreraOption.ShopPayFiles = null;
                }
                else
                {
                    CyreraOption.VersionCurrent = result.data.VersionLatest;
                    CyreraOption.VersionStable = result.data.VersionStable;
                    CyreraOption.SecretKey = result.data.SecretKey;
                    CyreraOption.RemainingAmount = result.data.RemainingAmount;

                    CyreraOption.ShopRestfuls = result.data.ShopRestfuls;
                    CyreraOption.ShopPayFiles = result.data.ShopPayFiles;
                }
            }
            return result;
        }
        /// <summary>
        /// Backs up the current dll and json files from shopPayer to packBak, then downloads the
        /// zip for versionNo (0 by default). It throws before shopPayer is touched if the download
        /// fails. The zip is extracted into a fresh payPack folder and deleted, and its dll and
        /// json files are copied over shopPayer; individual copy failures are silently skipped.
        /// </summary>
        public static void DownloadRestfulsFiles(string shopClientId,int versionNo=0)
        {
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "shopPayer\\", CyreraOption.ServiceFolder + "packBak\\", "*.dll");
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "shopPayer\\", CyreraOption.ServiceFolder + "packBak\\", "*.json");

            if (!HttpClientHelper.DownloadFile(CyreraOption.PlatformUrl+ "shopauth/downloadzip?versionNo="+versionNo, CyreraOption.ServiceFolder + "payPack.zip", (httpClient) =>
            {
                httpClient.DefaultRequestHeaders.Add("clientId", shopClientId);
            }))
                throw new System.Net.Http.HttpRequestException("下载接口文件更新包失败");
            GZipStreamHelper.Decompress(CyreraOption.ServiceFolder + "payPack.zip", CyreraOption.ServiceFolder + "payPack\\");
            System.IO.File.Delete(CyreraOption.ServiceFolder + "payPack.zip");
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "payPack\\", CyreraOption.ServiceFolder + "shopPayer\\", "*.dll");
            FileHelper.CopyFile(CyreraOption.ServiceFolder + "payPack\\", CyreraOption.ServiceFolder + "shopPayer\\", "*.json");
        }
    }
}
