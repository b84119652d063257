/*
 * Gives the rest of the program one shared path to the EPD service. EPDClient is a singleton whose
 * Service property creates an EPDServiceClient on first use and returns that same object
 * afterwards. EPDServiceClient implements IEPDService by passing each call to the inherited Invoke
 * as a lambda. Methods with a result copy the service's answer into a local that starts at a
 * default value, so a call that does not run the assignment leaves the caller with that default.
 */
namespace EPInterface
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Torrozo.Core.Util;
    using Torrozo.Core.WCF;
    using EPInterface.Data;
    using EPInterface.Datas;

    /// <summary>
    /// EPD 访问客户端
    /// </summary>
    public class EPDClient : Singleton<EPDClient>
    {
        private IEPDService _service;
        public IEPDService Service
        {
            get
            {
                // The client is created on the first read, and every later read reuses it.
                if (_service == null)
                {
                    _service = new EPDServiceClient();
                }
                return _service;
            }
        }
    }

    /// <summary>
    /// EPD 服务客户端
    /// </summary>
    public class EPDServiceClient : ServiceClientWrapper<IEPDService>, IEPDService
    {
        public EPDServiceClient()
            : base("Client_IEPDService", "EPDService") { }


        public void SetModel(int channel, string name, string model)
        {
            this.Invoke(svc => svc.SetModel(channel, name, model));
        }

        public int Heartbeat(int counter)
        {
            // Starts at 0. EPDDevice sends counters from 1 to 10000, so a result left at 0 never
            // counts as a matching heartbeat.
            int result = 0;
            this.Invoke(svc => result = svc.Heartbeat(counter));
            return result;
        }

        public void Online()
        {
            this.Invoke(svc => svc.Online());
        }

        public void Offline()
        {
            this.Invoke(svc => svc.Offline());
        }

        public bool IsOnline()
        {
            bool result = false;
            this.Invoke(svc => result = svc.IsOnline());
            return result;
        }

        public void SetOption(string name, string value)
        {
            this.Invoke(svc => svc.SetOption(name, value));
        }

        public string GetOption(string name)
        {
            string result = string.Empty;
            this.Invoke(svc => result = svc.GetOption(name));
            return result;
        }

        /// <summary>
        /// RecipeStart and RecipeStop bracket a recipe on one channel, and EPDDevice calls them
        /// only while its heartbeat shows a connection.
        /// </summary>
        public void RecipeStart(int channel, string name)
        {
            this.Invoke(svc => svc.RecipeStart(channel, name));
        }

        public void RecipeStop(int channel)
        {
            this.Invoke(svc => svc.RecipeStop(channel));
        }

        public void Start(int channel, int idx, string name, string model)
        {
            this.Invoke(svc => svc.Start(channel, idx, name, model));
        }

        /// <summary>
        /// Sends a whole EPDConfig object. EPDDevice.StepStart builds it from a recipe string and
        /// passes the name step followed by the index.
        /// </summary>
        public void StartByConfig(int channel, int idx, string name, EPDConfig config)
        {
            this.Invoke(svc => svc.StartByConfig(channel, idx, name, config));
        }

        /// <summary>
        /// EPDDevice.StepStop uses this to end the current step on its channel.
        /// </summary>
        public void Stop(int channel)
        {

            this.Invoke(svc => svc.Stop(channel));
        }

        public void Pause(int channel)
        {
            this.Invoke(svc => svc.Pause(channel));
        }

        public void Resume(int channel)
        {
            this.Invoke(svc => svc.Resume(channel));
        }

        public int QueryChannels()
        {
            int result = 0;
            this.Invoke(svc => result = svc.QueryChannels());
            return result;
        }

        public List<string> QueryChannelNames()
        {
            // Callers get this empty list only if the service call does not assign result;
            // otherwise the service's list replaces it.
            List<string> result = new List<string>();
            this.Invoke(svc => result = svc.QueryChannelNames());
            return result;
        }

        public string QueryChannelName(int channel)
        {
            string result = "";
            this.Invoke(svc => result = svc.QueryChannelName(channel));
            return result;
        }

        public Tuple<string, string> QueryModel(int channel)
        {
            // Unlike most of the queries, this one falls back to null, so a call that does not
            // assign result hands back null.
            Tuple<string, string> result = null;
            this.Invoke(svc => result = svc.QueryModel(channel));
            return result;
        }

        public double[] QueryWave(int channel)
        {
            double[] result = null;
            // The fallback here is null rather than an empty array.
            this.Invoke(svc => result = svc.QueryWave(channel));
            return result;
        }

        public CRawDataItem QueryData(int channel)
        {
            CRawDataItem result = null;
            this.Invoke(svc => result = svc.QueryData(channel));
            return result;
        }

        public EPDState QueryState(int channel)
        {
            // UnSampling is the fallback state, and EPDDevice stores the name of the returned
            // state as its ChannelStatus.
            EPDState result = EPDState.UnSampling;
            this.Invoke(svc => result = svc.QueryState(channel));
            return result;
        }

        public bool QueryRecordState(int channel)
        {
            bool result = false;
            this.Invoke(svc => result = svc.QueryRecordState(channel));
            return result;
        }

        public long QueryRecipeTime(int channel)
        {
            long result = 0;
            this.Invoke(svc => result = svc.QueryRecipeTime(channel));
            return result;
        }

        public List<long> QueryStepTime(int channel)
        {
            List<long> result = new List<long>();
            this.Invoke(svc => result = svc.QueryStepTime(channel));
            return result;
        }

        public List<string> QueryConfigList()
        {
            List<string> result = new List<string>();
            this.Invoke(svc => result = svc.QueryConfigList());
            return result;
        }

        public string QueryConfig(string name)
        {
            string result = string.Empty;
            this.Invoke(svc => result = svc.QueryConfig(name));
            return result;
        }
    }
}
