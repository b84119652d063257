namespace EPInterface.Datas
{
    using System.Runtime.Serialization;

    /// <summary>
    /// 传输通道的配置信息
    /// </summary>
    [DataContract]
    public class EPDColumn
    {
        /// <summary>
        /// 归一化
        /// </summary>
        [DataMember]
        public bool bNormalization { get; set; }

        /// <summary>
        /// 工程师通道的控制标志
        /// </summary>
        [DataMember]
        public bool bControl { get; set; }

        /// <summary>
        /// 此项启用时，当终点判定偏差大于nDelayTime后，此通道的判定将被忽略，从而使EPD的终点判断的信号计算可跳过此通道
        /// </summary>
        [DataMember]
        public bool bPostponePercent { get; set; }

        /// <summary>
        /// 是否启用事件触发代码
        /// </summary>
        [DataMember]
        public bool bEvtTrigger { get; set; }

        /// <summary>
        /// 工程师通道的控制标志
        /// </summary>
        [DataMember]
        public bool bCriteriaPercent { get; set; }

        /// <summary>
        /// 曝光时间
        /// </summary>
        [DataMember]
        public int nCCDExposureTime { get; set; }

        /// <summary>
        /// EPD 算法处理前滤波的时间，用于平滑EPD信号数据
        /// </summary>
        [DataMember]
        public int nPreFilterTime { get; set; }

        /// <summary>
        /// EPD 算法处理后滤波的时间，用于平滑EPD信号数据
        /// </summary>
        [DataMember]
        public int nPostFilterTime { get; set; }

        /// <summary>
        /// 算法类型
        /// </summary>
        [DataMember]
        public AlgorithmType algorithmType { get; set; }

        /// <summary>
        /// 与自动图谱一致，此值用于给EPD做调试参照
        /// </summary>
        [DataMember]
        public double nCriteria { get; set; }

        /// <summary>
        /// 当自动终点的误差(偏离目标值比例)大于此设置时，具有此特定偏差的数据将被忽略
        /// </summary>
        [DataMember]
        public int nDelayTime { get; set; }

        /// <summary>
        /// 当EPD信号被判定为信号到达自动终点的条件是，此终点连续满足nValidationTime个数据判定周期
        /// 自动终点的条件列表可参见下面描述的EPD工作模式的类型
        /// </summary>
        [DataMember]
        public int nValidationTime { get; set; }

        /// <summary>
        /// 此时间值为EPD进入自动终点后数据自动采样的时间窗口范围
        /// </summary>
        [DataMember]
        public int nTimeWindow { get; set; }

        /// <summary>
        /// 即为make time，EPD进入自动工作模式后，并经过nMinimalTime的时间，EPD的自动终点判定过程才可能有效
        /// </summary>
        [DataMember]
        public int nMinimalTime { get; set; }

        /// <summary>
        /// 此配置比较特别。当EPD的判定结果满足终点条件后，EPD马上进入提前通知刻蚀机的模式很才是nPostponeTime所配置的时间值。
        /// 譬如，当通过了所有判定逻辑后，EPD判定在10秒后时间终点才会出现，而nPostponeTime配置的时间值为5秒，EPD将提前5秒发一个终点信号到刻蚀机。
        /// </summary>
        [DataMember]
        public int nPostponeTime { get; set; }

        /// <summary>
        /// 在满足终点判定条件的过程中（可用通道必须全部满足），EPD会检测此值的范围，此范围在EPD工具的EQUIPMENT中编辑，当此值不在此范围内时，对应的数据段将被忽略！
        /// </summary>
        [DataMember]
        public int nValidationValue { get; set; }

        /// <summary>
        /// 膜折光系数
        /// </summary>
        [DataMember]
        public int nRefractionIndex { get; set; }

        /// <summary>
        /// 当Etch终点预测(Postpone Endpoint Funciton)的配置为显示为时间单位时，此值为Etch过程的过刻蚀时间
        /// 当Etch终点预测(Postpone Endpoint Funciton)的配置为显示为刻蚀厚度时，此值为Etch过程的过刻蚀厚度
        /// </summary>
        [DataMember]
        public float fEtchAmount { get; set; }

        /// <summary>
        /// 每通道波长， 用于显式该通道下EPD的执行情况与结果
        /// </summary>
        [DataMember]
        public ushort[] nWaveLength { get; set; }

        /// <summary>
        /// 每通道的Binning, 默认为0
        /// </summary>
        [DataMember]
        public ushort[] nBinning { get; set; }

        /// <summary>
        /// 产品工作模式
        /// </summary>
        [DataMember]
        public string cPSMode { get; set; }

        /// <summary>
        /// Fd值
        /// </summary>
        [DataMember]
        public string cFunc { get; set; }

        /// <summary>
        /// Runs only when the object is built in code. The data contract serializer skips
        /// constructors, so a received object has whatever arrays were sent.
        /// </summary>
        public EPDColumn()
        {
            // There are 8 slots per channel. StepStart only fills slots 0 to 3, so slots 4 to 7
            // are sent as 0.
            nWaveLength = new ushort[8];
            nBinning = new ushort[8];
        }

    }

    /// <summary>
    /// 一个完整Recipe
    /// </summary>
    [DataContract]
    public class EPDConfig
    {
        /// <summary>
        /// EPD的自动终点 df_auto_endpoint 算法内可使用的EPD通道的数量
        /// </summary>
        [DataMember]
        public int nParameterCount { get; set; }

        /// <summary>
        /// 工程师通道的配置信息
        /// </summary>
        [DataMember]
        public EPDColumn[] Columns;

        /// <summary>
        /// 如果下设备工艺完成时没有EPD终点监测， 认为是Fault
        /// </summary>
        public bool FaultIfNoEPDTrigger { get; set; }

        /// <summary>
        /// 工程师单一个Step的设定，用于多个逻辑条件，抉择终点时间。
        /// 最多5个通道的逻辑关系（PP0不参与Bool逻辑运算）
        /// 逻辑连接符， &amp;&amp; || !可以使用
        /// </summary>
        [DataMember]
        public string cLogic { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public EPDConfig()
        {
            // Every column exists from the start, so callers can write Columns[0].x without a null
            // check. StepStart fills only column 0 and sets nParameterCount to 1 to match.
            // FaultIfNoEPDTrigger has no DataMember, so it is never sent to the service.
            Columns = new EPDColumn[3];
            for (int i = 0; i < Columns.Length; i++)
                Columns[i] = new EPDColumn();
        }

    }
}
