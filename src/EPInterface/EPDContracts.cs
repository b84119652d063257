namespace EPInterface
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using EPInterface.Data;
    using EPInterface.Datas;

    /// <summary>
    /// Request/response contract of the EPD (endpoint detector) service, endpoint
    /// "Client_IEPDService". Channels are the detector's spectrometer channels, one per chamber.
    /// </summary>
    [ServiceContract]
    public interface IEPDService
    {
        [OperationContract] void SetModel(int channel, string name, string model);
        /// <summary>Returns the counter it was sent; anything else means the link is down.</summary>
        [OperationContract] int Heartbeat(int counter);
        [OperationContract] void Online();
        [OperationContract] void Offline();
        [OperationContract] bool IsOnline();
        [OperationContract] void SetOption(string name, string value);
        [OperationContract] string GetOption(string name);
        [OperationContract] void RecipeStart(int channel, string name);
        [OperationContract] void RecipeStop(int channel);
        [OperationContract] void Start(int channel, int idx, string name, string model);
        [OperationContract] void StartByConfig(int channel, int idx, string name, EPDConfig config);
        [OperationContract] void Stop(int channel);
        [OperationContract] void Pause(int channel);
        [OperationContract] void Resume(int channel);
        [OperationContract] int QueryChannels();
        [OperationContract] List<string> QueryChannelNames();
        [OperationContract] string QueryChannelName(int channel);
        [OperationContract] Tuple<string, string> QueryModel(int channel);
        [OperationContract] double[] QueryWave(int channel);
        [OperationContract] CRawDataItem QueryData(int channel);
        [OperationContract] EPDState QueryState(int channel);
        [OperationContract] bool QueryRecordState(int channel);
        [OperationContract] long QueryRecipeTime(int channel);
        [OperationContract] List<long> QueryStepTime(int channel);
        [OperationContract] List<string> QueryConfigList();
        [OperationContract] string QueryConfig(string name);
    }

    /// <summary>
    /// Duplex contract, endpoint "Client_IEPDCallbackService": a client registers with its id and
    /// then receives the detector's notices and end-point triggers through IEPDCallback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IEPDCallback))]
    public interface IEPDCallbackService
    {
        [OperationContract] void Register(Guid clientId);
        [OperationContract] void UnRegister(Guid clientId);
    }

    public interface IEPDCallback
    {
        [OperationContract(IsOneWay = true)] void OnNotify(int channel, EPDEventType EventType, string message);
        /// <summary>The end point of the step running on the channel was reached.</summary>
        [OperationContract(IsOneWay = true)] void OnTrigger(int channel, string name, long ticket);
    }

    /// <summary>
    /// State of a detector channel. UnSampling is also what a client reports when it gets no answer.
    /// </summary>
    public enum EPDState
    {
        UnSampling = 0,
        Sampling,
        Recording,
        Triggered,
        Fault,
    }

    public enum EPDEventType
    {
        Info = 0,
        Warning,
        Error,
    }
}
