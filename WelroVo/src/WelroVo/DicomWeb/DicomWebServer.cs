/*
 * Hosts a DICOMweb endpoint on Kestrel and passes incoming QIDO, STOW, WADO, worklist and error
 * notifications to subscribers through paired synchronous and asynchronous events. Each new server
 * registers itself in a static weak-reference list, so request-handling code can reach the newest
 * live instance through GetCurrent. Listen runs the licence check and then StartHost. StartHost
 * sets the WADO and bulk-data base URLs before it builds and starts the web host, so both are in
 * place before any request is served.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace WelroVo.DicomWeb
{
  public class DicomWebServer
  {
    /// <summary>
    /// Weak references keep registration from holding servers alive. Entries are only added, and
    /// GetCurrent skips any whose target has been collected.
    /// </summary>
    static List<WeakReference<DicomWebServer>> instances = new List<WeakReference<DicomWebServer>>();

    /// <summary>
    /// Null until StartHost runs, and replaced on every StartHost call.
    /// </summary>
    internal PathSegment BulkData;

    string wadoUrlForStow;
    /// <summary>
    /// Passed to the PathSegment only when StartHost creates BulkData, so later changes do not
    /// reach an existing BulkData.
    /// </summary>
    int bulkDataThreshold = 2000;

    public DicomWebServer()
    {
      lock (instances)
      {
        instances.Add(new WeakReference<DicomWebServer>(this));
      }
    }

    internal string WadoUrlForStow
    {
      get
      {
        return this.wadoUrlForStow;
      }
      set
      {
        this.wadoUrlForStow = value;
      }
    }

    /// <summary>
    /// Set this before Listen for it to take effect on the bulk-data segment.
    /// </summary>
    public int BulkDataThreshold
    {
      get
      {
        return this.bulkDataThreshold;
      }
      set
      {
        this.bulkDataThreshold = value;
      }
    }

    internal static DicomWebServer GetCurrent()
    {
      DicomWebServer server;
      // Returns the server constructed last that has not been garbage collected, or null if
      // there is none.
      lock (instances)
        server = instances.Select(r => r.TryGetTarget(out var s) ? s : null).LastOrDefault(s => s != null);
      return server;
    }

    IWebHost webHost;

    private IWebHost WebHost
    {
      get
      {
        return webHost;
      }
      set
      {
        webHost = value;
      }
    }

    /// <summary>
    /// The certificate is used only when BaseUri begins with https and both the path and the
    /// password are non-empty; otherwise a plain listener is opened.
    /// </summary>
    public void Listen(string BaseUri, string CertficatePath = null, string CertificatePassword = null)
    {
      LicenceChecks.CheckAcceptorLicence();
      StartHost(BaseUri, CertficatePath, CertificatePassword);
    }

    internal void StartHost(string BaseUri, string CertficatePath, string CertificatePassword)
    {
      string internalUri = BaseUri;

      WadoUrlForStow = internalUri + "/wado";
      BulkData = new PathSegment(internalUri + "/bulk", this.BulkDataThreshold);

      WebHost = new WebHostBuilder()
                        .UseKestrel(options =>
                        {
                          Uri uri = new Uri(internalUri);
                          if (!internalUri.ToLower().StartsWith("https") || string.IsNullOrEmpty(CertficatePath) || string.IsNullOrEmpty(CertificatePassword))
                          {
                            options.Listen(IPAddress.Any, uri.Port);
                          }
                          else
                            options.Listen(IPAddress.Any, uri.Port, (listenOptions) =>
                            {
                              listenOptions.UseHttps(CertficatePath, CertificatePassword);
                            });
                        })
                         .ConfigureKestrel(options =>
                         {
                           // This mirrors the test in UseKestrel, so these HTTPS defaults apply
                           // only when a TLS listener was set up: TLS 1.2 only, no client
                           // certificates and no revocation check.
                           if (internalUri.ToLower().StartsWith("https") && !string.IsNullOrEmpty(CertficatePath) && !string.IsNullOrEmpty(CertificatePassword))
                           {
                             options.ConfigureHttpsDefaults(httpsContext =>
                             {
                               httpsContext.ClientCertificateMode = ClientCertificateMode.NoCertificate;
                               httpsContext.CheckCertificateRevocation = false;
                               httpsContext.SslProtocols = SslProtocols.Tls12;
                             });
                           }

                           // The part writers write to the response synchronously.
                           options.AllowSynchronousIO = true;
                           // Allows at most 100 concurrent connections and request bodies up to
                           // int.MaxValue bytes.
                           options.Limits.MaxConcurrentConnections = 100;
                           options.Limits.MaxRequestBodySize = int.MaxValue;
                           options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
                         })
                        .UseStartup<Startup>()
                        .Build();
      // The task from RunAsync is not awaited or stored, so Listen returns while the host keeps
      // running in the background.
      WebHost.RunAsync();
    }
    public event Delegates.QidoReceivedDelegate QidoReceived;
    /// <summary>
    /// Handlers run in subscription order on the calling thread, and an exception stops the ones
    /// after it.
    /// </summary>
    internal void RaiseQidoReceived(QidoEventArgs args)
    {
      QidoReceived?.Invoke(args);
    }

    public event Delegates.QidoReceivedDelegateAsync QidoReceivedAsync;
    /// <summary>
    /// Every subscribed handler is started before any is awaited, so they run concurrently. The
    /// task ends when the last one finishes, and it completes at once when there are no
    /// subscribers.
    /// </summary>
    internal async Task InvokeQidoAsync(QidoEventArgs args)
    {
      if (QidoReceivedAsync != null)
        await Task.WhenAll(QidoReceivedAsync.GetInvocationList().Select(h => ((Delegates.QidoReceivedDelegateAsync)h).Invoke(args)));
    }

    public event Delegates.StowReceivedDelegate StowReceived;
    internal void RaiseStowReceived(StowEventArgs args)
    {
      StowReceived?.Invoke(args);
    }

    public event Delegates.StowReceivedDelegateAsync StowReceivedAsync;
    internal async Task InvokeStowAsync(StowEventArgs args)
    {
      if (StowReceivedAsync != null)
        await Task.WhenAll(StowReceivedAsync.GetInvocationList().Select(h => ((Delegates.StowReceivedDelegateAsync)h).Invoke(args)));
    }

    public event Delegates.WadoReceivedDelegate WadoReceived;
    internal void RaiseWadoReceived(WadoEventArgs args)
    {
      WadoReceived?.Invoke(args);
    }

    public event Delegates.WadoReceivedDelegateAsync WadoReceivedAsync;
    internal async Task InvokeWadoAsync(WadoEventArgs args)
    {
      if (WadoReceivedAsync != null)
        await Task.WhenAll(WadoReceivedAsync.GetInvocationList().Select(h => ((Delegates.WadoReceivedDelegateAsync)h).Invoke(args)));
    }

    public event Delegates.WorklistReceivedDelegate WorklistReceived;
    internal void RaiseWorklistReceived(WorklistEventArgs args)
    {
      WorklistReceived?.Invoke(args);
    }

    public event Delegates.WorklistReceivedDelegateAsync WorklistReceivedAsync;
    internal async Task InvokeWorklistAsync(WorklistEventArgs args)
    {
      if (WorklistReceivedAsync != null)
        await Task.WhenAll(WorklistReceivedAsync.GetInvocationList().Select(h => ((Delegates.WorklistReceivedDelegateAsync)h).Invoke(args)));
    }

    public event Delegates.ErrorReceivedDelegate ErrorReceived;
    internal void RaiseErrorReceived(ErrorEventArgs args)
    {
      ErrorReceived?.Invoke(args);
    }

    public event Delegates.ErrorReceivedDelegateAsync ErrorReceivedAsync;
    internal async Task InvokeErrorAsync(ErrorEventArgs args)
    {
      if (ErrorReceivedAsync != null)
        await Task.WhenAll(ErrorReceivedAsync.GetInvocationList().Select(h => ((Delegates.ErrorReceivedDelegateAsync)h).Invoke(args)));
    }

    /// <summary>
    /// Needs StartHost to have run first, because BulkData is null before then.
    /// </summary>
    internal string GetBulkDataUrl(SequencePath path)
    {
      return BulkData.GetBulkDataUri(path);
    }
  }
}
