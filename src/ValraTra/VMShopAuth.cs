using System;
using System.Collections.Generic;

namespace ValraTra
{
    /// <summary>
    /// 授权方商家授权信息
    /// </summary>
    public class VMShopAuth
    {
        public long ShopId { get; set; }
        public string ShopClientId { get; set; }
        public decimal RemainingAmount { get; set; }
        public string SecretKey { get; set; }
        /// <summary>
        /// 已授权接口
        /// </summary>
        public List<VMShopRestful> ShopRestfuls { get; set; }
        /// <summary>
        /// 已授权文件
        /// </summary>
        public List<VMShopPayFile> ShopPayFiles { get; set; }
        public int VersionLatest { get; set; }
        public int VersionStable { get; set; }
        /// <summary>
        /// 绑定的机器码
        /// </summary>
        public string ShopMAC { get; set; }
    }
    /// <summary>
    /// 授权方商家接口授权信息
    /// </summary>
    public class VMShopRestful
    {
        /// <summary>
        /// 权重索引
        /// </summary>
        public short WeightIndex { get; set; }
        /// <summary>
        /// 授权JSON对象
        /// </summary>
        public string AuthJson { get; set; }
        public long RestfulId { get; set; }
        /// <summary>
        /// 服务名称
        /// </summary>
        public string ServiceName { get; set; }
        /// <summary>
        /// 接口名称
        /// </summary>
        public string RestfulName { get; set; }
        /// <summary>
        /// 接口银行
        /// </summary>
        public string BankName { get; set; }
        /// <summary>
        /// 接口Url
        /// </summary>
        public string RestfulUrl { get; set; }
        public string HttpMethodType { get; set; }
        public string MessageFormat { get; set; }
        /// <summary>
        /// 费率
        /// </summary>
        public decimal PaymentRate { get; set; }
        /// <summary>
        /// 每日限额，0为不限额
        /// </summary>
        public decimal DailyQuota { get; set; }
        public string PrefixCode { get; set; }
        /// <summary>
        /// 有效期限，空为永不过期
        /// </summary>
        public DateTime? Deadline { get; set; }
    }
    /// <summary>
    /// 授权方商家接口文件授权信息
    /// </summary>
    public class VMShopPayFile
    {
        public long RestfulId { get; set; }

        public int FileVersion { get; set; }
        public short FileType { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string FileName { get; set; }
    }
}
