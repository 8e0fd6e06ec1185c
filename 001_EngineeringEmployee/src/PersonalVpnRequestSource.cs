using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Engineering.Employee {
internal static class PersonalVpnRequestSource {
    internal sealed class Address {
        internal string Ip;
        internal string Adapter;
        internal bool Ready;
        internal Address(string ip, string adapter, bool ready) { Ip = ip; Adapter = adapter; Ready = ready; }
    }

    /// <summary>
    /// Loopback adapters are skipped. An address is Ready only when its adapter is up and duplicate
    /// detection reports it Preferred.
    /// </summary>
    internal static List<Address> Observe() {
        var result = new List<Address>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
            if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses) {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                result.Add(new Address(unicast.Address.ToString(), adapter.Id,
                    adapter.OperationalStatus == OperationalStatus.Up && unicast.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred));
            }
        }
        return result;
    }

    internal static string Select(Uri endpoint, IEnumerable<Address> rows) {
        if (endpoint.Scheme != "https" || endpoint.Host != "10.144.144.1") return null;
        var hasGateway = false;
        var candidates = new Dictionary<string, Address>();
        foreach (var row in rows) {
            if (row.Ip == "10.144.144.1") hasGateway = true;
            IPAddress parsed;
            if (!row.Ready || !IPAddress.TryParse(row.Ip, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork) continue;
            var octets = parsed.GetAddressBytes();
            if (octets[0] == 10 && octets[1] == 144 && octets[2] == 144 && octets[3] >= 2 && octets[3] <= 28) candidates[row.Adapter + "/" + row.Ip] = row;
        }
        // Returning null here means no local address equals the gateway, so the request keeps
        // default routing.
        if (!hasGateway) return null;
        if (candidates.Count != 1) throw new InvalidOperationException(candidates.Count == 0 ? "本机同时是业务主机，请先连接本人的个人 VPN 后再登录员工端。" : "本机存在多个个人 VPN 接入地址，请先核对连接，未发送业务请求。");
        foreach (var source in candidates.Values) return source.Ip;
        throw new InvalidOperationException("个人 VPN 请求来源未确认。");
    }

    internal static void Configure(HttpWebRequest request) {
        if (request.RequestUri.Scheme != "https" || request.RequestUri.Host != "10.144.144.1") return;
        var selected = Select(request.RequestUri, Observe());
        // Adding the source to the connection group name keeps pooled connections opened from a
        // different source from being reused.
        request.ConnectionGroupName += "-source-" + (selected ?? "default");
        request.ServicePoint.BindIPEndPointDelegate = (point, remote, retry) => {
            var current = Select(request.RequestUri, Observe());
            if (!string.Equals(current, selected, StringComparison.Ordinal))
                throw new InvalidOperationException("个人 VPN 接入地址已变化，本次请求未发送，请核对连接后刷新。");
            // Port 0 lets the system choose the local port. A null result keeps the default
            // binding.
            return current == null ? null : new IPEndPoint(IPAddress.Parse(current), 0);
        };
    }
}}
