namespace EPInterface.Data
{
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Runtime.Serialization;                  
    
    /// <summary>
    /// 上传数据文件
    /// 从数据库查询
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DataContract]
    public struct RawDataItem
    {
        /// <summary>
        /// Sequential layout with Pack = 1 means no padding, and field order fixes the native
        /// layout. Size is 8 + 4 + 1024*2 + 4 + 32*8 + 4 + 32*8 = 2580 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.I8)]
        public long Ticket;                 // timestamp

        [MarshalAs(UnmanagedType.I4)]
        public int Counter;                 // counter

        /// <summary>
        /// Marshaled inline as exactly 1024 ushorts. In a default struct the array is null until
        /// something assigns it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public ushort[] RawData;            // raw wave spectrum

        [MarshalAs(UnmanagedType.I4)]
        public int RegionNum;               // num of result 

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public double[] RegionData;         // result wave spectrum

        [MarshalAs(UnmanagedType.I4)]
        public int TrendNum;            // num of raw

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public double[] TrendData;      // raw wave spectrum

        /// <summary>
        /// 数据块的 Size, 结构体的大小
        /// </summary>
        static public readonly int Size = Marshal.SizeOf(typeof(RawDataItem));
    }

    /// <summary>
    /// 上传数据文件
    /// 从数据库查询
    /// </summary>
    [DataContract]
    public class CRawDataItem
    {
        /// <summary>
        /// Get or Set Ticket
        /// timestamp
        /// </summary>
        [DataMember]
        public long Ticket
        {
            get; set;
        }

        /// <summary>
        /// Get or Set RawData
        /// raw wave spectrum
        /// </summary>
        [DataMember] 
        public ushort[] RawData
        {
            get; set;
        }

        /// <summary>
        /// Get or Set RegionNum
        /// num of result 
        /// </summary>
        [DataMember]
        public int RegionNum
        {
            get; set;
        }

        /// <summary>
        /// Get or Set RegionData
        /// result wave spectrum
        /// </summary>
        [DataMember]
        public double[] RegionData
        {
            get; set;
        }

        /// <summary>
        /// Get or Set TrendNum
        /// num of raw
        /// </summary>
        [DataMember]
        public int TrendNum
        {
            get; set;
        }

        /// <summary>
        /// Get or Set TrendData
        /// raw wave spectrum
        /// </summary>
        [DataMember]
        public double[] TrendData
        {
            get; set;
        }
        /// <summary>
        /// Mirrors RawDataItem without Counter. The serializer does not run this constructor, so
        /// received items carry the array lengths that were sent.
        /// </summary>
        public CRawDataItem()
		{
            this.Ticket = 0;
            // 1024 matches RawDataItem.RawData's SizeConst.
            this.RawData = new ushort[1024];

            // The count is kept equal to the array length. If the array is resized, change both.
            this.RegionNum = 32;
            this.RegionData = new double[32];

            this.TrendNum = 32;
            this.TrendData = new double[32];
        }
    }
}
