// Stand-in for the missing framework: WCF client wrappers. A wrapper builds its channel from the named
// client endpoint of the app config (system.serviceModel/client/endpoint[@name]); Invoke runs the call
// on the channel and swallows communication faults (logged once per kind), so the caller keeps its
// default result; a faulted or failed channel is dropped and recreated on the next call.
// WcfServiceManager.Terminate closes the channels of every wrapper.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.WCF
{
    public abstract class ClientWrapperBase<T> where T : class
    {
        private readonly string _endpointName;
        private readonly object _lock = new object();
        private ChannelFactory<T> _factory;
        private T _channel;
        private string _lastError;
        private Tuple<EndpointAddress, string, string> _endpoint;    // address, binding and security mode, read once

        public string ServiceName { get; }

        protected ClientWrapperBase(string endpointConfigName, string serviceName)
        {
            _endpointName = endpointConfigName;
            ServiceName = serviceName;
            WcfServiceManager.Add(Close);
        }

        protected abstract ChannelFactory<T> CreateFactory(Binding binding, EndpointAddress address);

        public void Invoke(Action<T> action)
        {
            T channel;
            try
            {
                channel = GetChannel();
            }
            catch (Exception ex)
            {
                Report($"{ServiceName}: endpoint {_endpointName} not usable: {ex.Message}");
                return;
            }
            try
            {
                action(channel);
                _lastError = null;
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException || ex is ObjectDisposedException)
            {
                Report($"{ServiceName} call failed: {ex.Message}");
                Drop();
            }
        }

        private void Report(string text)
        {
            if (text == _lastError) return;
            _lastError = text;
            LOG.Write(text);
        }

        private T GetChannel()
        {
            lock (_lock)
            {
                var co = _channel as ICommunicationObject;
                if (co != null && (co.State == CommunicationState.Faulted || co.State == CommunicationState.Closed))
                    Drop();
                if (_channel == null)
                {
                    if (_factory == null || _factory.State != CommunicationState.Created && _factory.State != CommunicationState.Opened)
                    {
                        if (_endpoint == null)
                            _endpoint = ReadEndpoint(_endpointName);
                        _factory = CreateFactory(NewBinding(_endpointName, _endpoint.Item2, _endpoint.Item3), _endpoint.Item1);
                    }
                    _channel = _factory.CreateChannel();
                }
                return _channel;
            }
        }

        private void Drop()
        {
            lock (_lock)
            {
                (_channel as ICommunicationObject)?.Abort();
                _channel = null;
                // Aborting the channel can dispose the factory's inner factory (Mono), so the factory is made anew too.
                try { _factory?.Abort(); } catch { }
                _factory = null;
            }
        }

        private void Close()
        {
            lock (_lock)
            {
                try { (_channel as ICommunicationObject)?.Abort(); } catch { }
                try { _factory?.Abort(); } catch { }
                _channel = null;
                _factory = null;
            }
        }

        /// <summary>Address, binding kind and security mode of the named client endpoint in the app config.</summary>
        private static Tuple<EndpointAddress, string, string> ReadEndpoint(string name)
        {
            var doc = new XmlDocument();
            doc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var ep = (XmlElement)doc.SelectSingleNode($"/configuration/system.serviceModel/client/endpoint[@name='{name}']");
            if (ep == null)
                throw new InvalidOperationException($"no client endpoint \"{name}\" in the app config");
            var address = new EndpointAddress(ep.GetAttribute("address"));
            string kind = ep.GetAttribute("binding");
            string cfg = ep.GetAttribute("bindingConfiguration");
            var bc = string.IsNullOrEmpty(cfg) ? null
                : (XmlElement)doc.SelectSingleNode($"/configuration/system.serviceModel/bindings/{kind}/binding[@name='{cfg}']");
            string mode = (bc?.SelectSingleNode("security") as XmlElement)?.GetAttribute("mode");
            return Tuple.Create(address, kind, mode);
        }

        /// <summary>A new binding of the endpoint's kind and security mode.</summary>
        private static Binding NewBinding(string name, string kind, string mode)
        {
            Binding binding;
            switch (kind)
            {
                case "netTcpBinding":
                    var tcp = new NetTcpBinding(string.Equals(mode, "Transport") ? SecurityMode.Transport : SecurityMode.None);
                    tcp.MaxReceivedMessageSize = 64 * 1024 * 1024;
                    binding = tcp;
                    break;
                case "basicHttpBinding":
                    binding = new BasicHttpBinding(BasicHttpSecurityMode.None) { MaxReceivedMessageSize = 64 * 1024 * 1024 };
                    break;
                default:
                    throw new InvalidOperationException($"binding {kind} of endpoint \"{name}\" is not supported");
            }
            binding.OpenTimeout = binding.SendTimeout = TimeSpan.FromSeconds(5);
            return binding;
        }
    }

    public class ServiceClientWrapper<T> : ClientWrapperBase<T> where T : class
    {
        public ServiceClientWrapper(string endpointConfigName, string serviceName)
            : base(endpointConfigName, serviceName)
        {
        }

        protected override ChannelFactory<T> CreateFactory(Binding binding, EndpointAddress address)
            => new ChannelFactory<T>(binding, address);
    }

    public class DuplexChannelServiceClientWrapper<T> : ClientWrapperBase<T> where T : class
    {
        private readonly InstanceContext _callback;

        public DuplexChannelServiceClientWrapper(InstanceContext callbackInstance, string endpointConfigName, string serviceName)
            : base(endpointConfigName, serviceName)
        {
            _callback = callbackInstance;
        }

        protected override ChannelFactory<T> CreateFactory(Binding binding, EndpointAddress address)
            => new DuplexChannelFactory<T>(_callback, binding, address);
    }

    public class WcfServiceManager
    {
        private static readonly List<Action> _closers = new List<Action>();

        internal static void Add(Action close)
        {
            lock (_closers) _closers.Add(close);
        }

        public void Terminate()
        {
            lock (_closers)
                foreach (var c in _closers)
                {
                    try { c(); } catch { }
                }
        }
    }
}
