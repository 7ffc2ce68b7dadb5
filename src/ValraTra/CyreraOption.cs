/*
 * Holds process-wide configuration in static properties and builds SQL Server connection strings
 * from it. CyreraOptionInfo is the instance-shaped copy that SetValue transfers into the statics.
 * The shop authorization refresh later overwrites the secret key, versions, balance and authorized
 * lists, so the values read here depend on which of those ran last.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValraTra
{
    public class CyreraOption
    {
        /// <summary>
        /// Uses the cyreraShopPay database when the name is null or whitespace. Server, account and
        /// password come from the statics, so SetValue must run first, or string.Format writes
        /// empty text for them. This variant allows 300 seconds to connect.
        /// </summary>
        public static string DBConnStr(string dbName = null)
        {
            if (string.IsNullOrWhiteSpace(dbName))
                dbName = "cyreraShopPay";
            return string.Format("Integrated Security=False;server={0};database={1};User ID={2};Password={3};Connect Timeout=300;"
                , DBAddress, dbName, DBAccount, DBPassword);
        }
        public static string ShopClientId { get; set; }
        public static string PlatformUrl { get; set; }
        public static string DBAddress { get; set; }
        public static string DBAccount { get; set; }
        public static string DBPassword { get; set; }

        public static int VersionCurrent { get; set; }
        public static int VersionStable { get; set; }

        /// <summary>
        /// 支付接口地址
        /// </summary>
        public static string PayAddress { get; set; }
        /// <summary>
        /// 支付端口
        /// </summary>
        public static int PayPort { get; set; }
        public static string ServiceFolder { get; set; }
        public static string ServiceName { get; set; }
        /// <summary>
        /// 平台接口密匙
        /// </summary>
        public static string SecretKey { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a balance is fetched. The authorization refresh sets it
        /// to 0 when the shop is not authorized.
        /// </summary>
        public static decimal? RemainingAmount { get; set; }
        public static List<VMShopRestful> ShopRestfuls { get; set; }
        public static List<VMShopPayFile> ShopPayFiles { get; set; }

        /// <summary>
        /// Set to the local time of the last successful authorization response; SetValue never
        /// touches it.
        /// </summary>
        public static DateTime ShopAuthTime { get; set; }
        /// <summary>
        /// 平台绑定的机器码
        /// </summary>
        public static string ShopMAC { get; set; }
        /// <summary>
        /// 本机机器码
        /// </summary>
        public static string ClientShopMAC { get; set; }
        /// <summary>
        /// 卖场外网地址
        /// </summary>
        public static string WanIp { get; set; }


        /// <summary>
        /// Copies only the connection, platform, payment, service and version settings. The
        /// balance, authorized lists, auth time and the machine-code and WAN fields keep their
        /// current values.
        /// </summary>
        public static void SetValue(CyreraOptionInfo option)
        {
            ShopClientId = option.ShopClientId;
            DBAddress = option.DBAddress;
            DBAccount = option.DBAccount;
            DBPassword = option.DBPassword;

            PlatformUrl = option.PlatformUrl;

            PayAddress = option.PayAddress;
            PayPort = option.PayPort;

            ServiceFolder = option.ServiceFolder;
            ServiceName = option.ServiceName;

            SecretKey = option.SecretKey;

            VersionCurrent = option.VersionCurrent;
            VersionStable = option.VersionStable;
        }
    }
    public class CyreraOptionInfo
    {
        /// <summary>
        /// Same default-database rule as the static version, but with a 30 second connect timeout
        /// and Trusted_Connection=False, and it reads this instance's properties instead of the
        /// statics.
        /// </summary>
        public string DBConnStr(string dbName)
        {
            if (string.IsNullOrWhiteSpace(dbName))
                dbName = "cyreraShopPay";
            return string.Format("Integrated Security=False;server={0};database={1};User ID={2};Password={3};Connect Timeout=30;Trusted_Connection=False;"
                , DBAddress, dbName, DBAccount, DBPassword);
        }
        public string ShopClientId { get; set; }
        public string PlatformUrl { get; set; }
        public string DBAddress { get; set; }
        public string DBAccount { get; set; }
        public string DBPassword { get; set; }
        /// <summary>
        /// 支付接口地址
        /// </summary>
        public string PayAddress { get; set; }
        /// <summary>
        /// 支付端口
        /// </summary>
        public int PayPort { get; set; }
        public string ServiceFolder { get; set; }
        public string ServiceName { get; set; }
        public string SecretKey { get; set; }

        public int VersionCurrent { get; set; }
        public int VersionStable { get; set; }
    }
}
