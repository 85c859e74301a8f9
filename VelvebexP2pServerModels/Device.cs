/*
 * Defines an Entity Framework entity for the rdp_Device table, with one row per device holding its
 * addresses, ports, server endpoints and descriptive fields. Each public property only reads and
 * writes its private backing field, so the properties are what gets mapped to columns. Data
 * annotations on the properties set the key, column lengths and display labels.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
namespace Velvebex.P2pServer.Models
{
    /// <summary>
    /// Table overrides the table name Entity Framework would otherwise derive from the class name.
    /// </summary>
    [Table("rdp_Device")]
    public class Device
    {
        private Guid gDID;
        private string physicalAddress;
        private DateTime createDate;
        private int? p2pKey;
        private string ipAddress;
        private int? ipPort;
        private string p2pServerIp;
        private int? p2pServerPort;
        private string pushServerIp;
        private int? pushServerPort;
        private Int64? deviceNumber;
        private string password;
        private string model;
        private string serialNumber;
        private string label;
        private string remark;
        private Guid? lastUpdatedUID;
        private DateTime lastUpdatedDate;
        private string localIpAddress;
        private int? localIpPort;


        /// <summary>
        /// Key makes GDID the primary key, so two devices saved with the same Guid conflict.
        /// </summary>
        [Key]
        public Guid GDID { get{return gDID;} set{gDID=value;} }
        /// <summary>
        /// StringLength caps both the column size and validation; a 13-character value here fails
        /// validation.
        /// </summary>
        [StringLength(12)]
        public string PhysicalAddress { get{return physicalAddress;} set{physicalAddress=value;} }
        [Required]
        public DateTime CreateDate { get{return createDate;} set{createDate=value;} }
        /// <summary>
        /// Nullable value types map to nullable columns, so null here means no key has been stored.
        /// </summary>
        public int? P2pKey { get{return p2pKey;} set{p2pKey=value;} }
        [StringLength(32)]
        public string IpAddress { get{return ipAddress;} set{ipAddress=value;} }
        public int? IpPort { get{return ipPort;} set{ipPort=value;} }
        [StringLength(32)]
        public string P2pServerIp { get{return p2pServerIp;} set{p2pServerIp=value;} }
        public int? P2pServerPort { get{return p2pServerPort;} set{p2pServerPort=value;} }
        [StringLength(32)]
        public string PushServerIp { get{return pushServerIp;} set{pushServerIp=value;} }
        public int? PushServerPort { get{return pushServerPort;} set{pushServerPort=value;} }
        /// <summary>
        /// Display supplies the label that UI code reading the annotation shows for this property.
        /// </summary>
        [Display(Name = "机号")]
        public Int64? DeviceNumber { get{return deviceNumber;} set{deviceNumber=value;} }
        /// <summary>
        /// At most 8 characters are accepted, and both attributes apply together.
        /// </summary>
        [Display(Name = "密码")]
        [StringLength(8)]
        public string Password { get{return password;} set{password=value;} }
        [StringLength(30)]
        public string Model { get{return model;} set{model=value;} }
        [StringLength(30)]
        public string SerialNumber { get{return serialNumber;} set{serialNumber=value;} }
        [StringLength(50)]
        public string Label { get{return label;} set{label=value;} }
        [StringLength(150)]
        public string Remark { get{return remark;} set{remark=value;} }
        public Guid? LastUpdatedUID { get{return lastUpdatedUID;} set{lastUpdatedUID=value;} }
        /// <summary>
        /// As a non-nullable DateTime this column is required even without Required, while
        /// LastUpdatedUID may stay null.
        /// </summary>
        public DateTime LastUpdatedDate { get{return lastUpdatedDate;} set{lastUpdatedDate=value;} }
        [StringLength(32)]
        public string LocalIpAddress { get{return localIpAddress;} set{localIpAddress=value;} }
        public int? LocalIpPort { get{return localIpPort;} set{localIpPort=value;} }
   }
}
