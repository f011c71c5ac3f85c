/*
 * Contract for a disposable transport that sends byte payloads to IP endpoints, polls received
 * frames through a Try pattern, and reports failure text, a failure code and remote closure.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ElneNia;
using ElneNia.Bacnet;
using ElneNia.Bacnet.Core;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace ElneNia.Bacnet.Service {
  public interface IMeshBacnetTransport : IDisposable {
    void Send(IPEndPoint destination, byte[] payload);
    bool TryReceive(out EndpointFrame frame);
    string Failure { get; }
    string FailureCode { get; }
    bool RemotelyClosed { get; }
  }
}
