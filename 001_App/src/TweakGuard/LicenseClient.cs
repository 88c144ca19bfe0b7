/*
 * Talks to a license server through JSON POSTs. CreateAsync activates a key and keeps the returned
 * session token, and ValidateAsync sends heartbeats that carry that token as a bearer credential.
 * Each response holds a remaining lifetime in milliseconds, which Apply turns into a deadline on a
 * private Stopwatch after subtracting the round-trip time; IsValid compares the elapsed time
 * against it. Exchange retries transient failures, may route through a loopback HTTP proxy read
 * from the per-user Internet Settings, and logs each attempt. Non-beta keys also send a
 * DPAPI-protected device identity, and failures are raised as ProtocolException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TweakGuard
{
sealed class LicenseClient
{
  readonly Uri endpoint;
  readonly string device;
  readonly string session;
  /// <summary>
  /// Starts when the instance is built, right after activation, so every deadline is a time since
  /// construction.
  /// </summary>
  readonly Stopwatch clock=Stopwatch.StartNew();
  TimeSpan deadline;
  public bool LicenseEndsAtDeadline{get;private set;}
  /// <summary>
  /// A purely local check; it makes no request, so it turns false only when ValidateAsync is not
  /// called in time.
  /// </summary>
  public bool IsValid{get{return clock.Elapsed<deadline;}}
  public bool Trial{get;private set;}
  static readonly object DiagnosticsLock=new object();
  /// <summary>
  /// Shared by all instances: the proxy the last successful exchange went through, or null after a
  /// direct success.
  /// </summary>
  static volatile Uri preferredLocalProxy;
  static LicenseClient(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;}
  /// <summary>
  /// Passes a responseReceived of zero because the clock has just started; the whole activation
  /// time is the ttl that gets subtracted.
  /// </summary>
  LicenseClient(Uri u,string v,string w,Dictionary<string,object> x,TimeSpan y){endpoint=u;device=v;session=w;Apply(x,y,TimeSpan.Zero);}
  public static Task<LicenseClient> CreateAsync(string key)
  {
    return Task.Run(()=>Create(key,Endpoint(),IsBetaKey(key)?null:Device()));
  }
  internal static LicenseClient Create(string key,Uri u,string device)
  {
    // Clears the device for beta-prefixed keys here too, so internal callers that pass one get the
    // same request as CreateAsync.
    if(IsBetaKey(key))device=null;
    Stopwatch started=Stopwatch.StartNew();
    Dictionary<string,object> r=Exchange(u,"a",device,key,null);
    object token;
    // 43 characters is 32 bytes in base64 without padding; a token of any other length or type
    // fails activation.
    const int sha256Base64Length=43;
    if(!r.TryGetValue("tok",out token)||!(token is string)||((string)token).Length!=sha256Base64Length)
      throw Invalid();
    return new LicenseClient(u,device,(string)token,r,started.Elapsed);
  }
  static bool IsBetaKey(string key)
  {
    return key!=null&&key.StartsWith("WELLANO-BETA-",StringComparison.OrdinalIgnoreCase);
  }
  public async Task ValidateAsync()
  {
    TimeSpan requestStarted=clock.Elapsed;
    Dictionary<string,object> response=await Task.Run(()=>Heartbeat());
    TimeSpan responseReceived=clock.Elapsed;
    Apply(response,responseReceived-requestStarted,responseReceived);
  }
  void Apply(Dictionary<string,object> response,TimeSpan ttl,TimeSpan responseReceived)
  {
    // A response carrying "rms" allows up to 180000 ms and reads its end flag from "cap";
    // otherwise "ms" is required, capped at 60000, with the flag in "ds".
    bool remainingLimitPresent=response.ContainsKey("rms");
    int milliseconds=remainingLimitPresent?RequiredMilliseconds(response,"rms",180000,ttl):ReadRemainingMs(response,ttl);
    deadline=responseReceived+TimeSpan.FromMilliseconds(milliseconds);
    LicenseEndsAtDeadline=OptionalFlag(response,remainingLimitPresent?"cap":"ds");
    Trial=OptionalFlag(response,"tr");
  }
  static bool OptionalFlag(Dictionary<string,object> response,string name)
  {
    object value;
    return response.TryGetValue(name,out value)&&value is bool&&(bool)value;
  }
  internal static int ReadRemainingMs(Dictionary<string,object> response,TimeSpan ttl)
  {
    return RequiredMilliseconds(response,"ms",60000,ttl);
  }
  /// <summary>
  /// The value must deserialize as an int from 1 to maximum. The round trip, rounded up, is then
  /// subtracted: ms 60000 with a ttl of 250.4 ms gives 59749. A round trip as long as the grant
  /// throws a non-retryable error.
  /// </summary>
  static int RequiredMilliseconds(Dictionary<string,object> response,string name,int maximum,TimeSpan ttl)
  {
    object value;
    if(!response.TryGetValue(name,out value)||!(value is int))
      throw Invalid();
    int ms=(int)value;
    if(ms<1||ms>maximum)throw Invalid();
    int adjusted=ms-(int)Math.Ceiling(ttl.TotalMilliseconds);
    return adjusted<=0?throw new ProtocolException("The license is no longer valid.",false,false,"invalid_response"):adjusted;
  }
  internal static Uri NormalizeEndpoint(string raw)
  {
    Uri u;
    if(!Uri.TryCreate((raw??global::App.Text.StringTable.GetCachedString38()).Trim().TrimEnd('/')+"/",UriKind.Absolute,out u)||(u.Scheme!=Uri.UriSchemeHttps&&(u.Scheme!=Uri.UriSchemeHttp||!u.IsLoopback))||!String.IsNullOrEmpty(u.UserInfo)||!String.IsNullOrEmpty(u.Fragment)||!String.IsNullOrEmpty(u.Query)||u.AbsolutePath!="/")
      throw new ProtocolException("License server configuration is invalid.",false,false,"invalid_response");
    return u;
  }
  static Uri Endpoint()
  {
    using (Stream s=typeof(LicenseClient).Assembly.GetManifestResourceStream("License.endpoint"))
    {
      // A missing resource or one over 1024 bytes fails before any parsing.
      if(s==null||s.Length>1024)throw new ProtocolException("License server configuration is missing.",false,false,"invalid_response");
      using (StreamReader r=new StreamReader(s,Encoding.UTF8,true))
      {
        Uri u=NormalizeEndpoint(r.ReadToEnd());
        // The embedded endpoint must also be remote HTTPS, so the loopback HTTP that
        // NormalizeEndpoint allows is reachable only through Create.
        if(u.IsLoopback||u.Scheme!=Uri.UriSchemeHttps)
          throw new ProtocolException("License server configuration is invalid.",false,false,"invalid_response");
        return u;
      }
    }
  }
  static string Device()
  {
    try
    {
      string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Wellano");
      Directory.CreateDirectory(d);
      string f=Path.Combine(d,"client.identity");
      // An existing identity is unprotected for the current user; a length other than 32 bytes
      // throws CryptographicException, which the catch below converts.
      if(File.Exists(f))return ProtectedIdentity(ProtectedData.Unprotect(File.ReadAllBytes(f),null,DataProtectionScope.CurrentUser));
      byte[] bytes=new byte[32];
      using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(bytes);
      // Writes to a unique temporary name and then moves it into place, so the identity file never
      // appears half-written. If the move fails, for example because the target already exists,
      // the finally removes the temporary file and the IOException becomes a ProtocolException.
      string temp=f+"."+Guid.NewGuid().ToString(global::App.Text.StringTable.GetCachedString99());
      try
      {
        File.WriteAllBytes(temp,ProtectedData.Protect(bytes,null,DataProtectionScope.CurrentUser));
        File.Move(temp,f);
      }
      finally
      {
        if(File.Exists(temp))File.Delete(temp);
      }
      return ProtectedIdentity(bytes);
    }
    catch(IOException)
    {
      throw new ProtocolException("The device identity is unavailable.",false,false,"invalid_response");
    }
    catch(UnauthorizedAccessException)
    {
      throw new ProtocolException("The device identity is unavailable.",false,false,"invalid_response");
    }
    catch(CryptographicException)
    {
      throw new ProtocolException("The device identity is unavailable.",false,false,"invalid_response");
    }
  }
  static string ProtectedIdentity(byte[] identity)
  {
    if(identity.Length!=32)throw new CryptographicException();
    // Base64url without padding: 32 bytes always give 43 characters.
    return Convert.ToBase64String(identity).TrimEnd('=').Replace('+','-').Replace('/','_');
  }
  static Dictionary<string,object> Exchange(Uri u,string mode,string device,string key,string token)
  {
    // Only activation sends a challenge, made of 32 fresh random bytes and carried in the "tok"
    // field.
    string challenge=null;
    if(key!=null)
    {
      byte[] secret=new byte[32];
      using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(secret);
      challenge=ProtectedIdentity(secret);
    }
    // Activation gets three attempts and heartbeats get two.
    int attempts=key==null?2:3;
    Uri preferred=PlatformProxyFor(u);
    // The proxy is tried first only when the detected proxy equals the one that last succeeded;
    // otherwise the first attempt goes direct.
    bool useLocalConnection=preferred!=null&&preferred.Equals(preferredLocalProxy);
    for(int attempt=1;attempt<=attempts;attempt++)
    {
      string requestID=Guid.NewGuid().ToString(global::App.Text.StringTable.GetCachedString99());
      Stopwatch requestClock=Stopwatch.StartNew();
      try
      {
        Dictionary<string,object> response=Exchange(u,mode,device,key,token,challenge,requestID,useLocalConnection?preferred:null);
        // Remembers the proxy only when it carried the success; a direct success clears it.
        preferredLocalProxy=useLocalConnection?preferred:null;
        RecordDiagnostic(mode,requestID,attempt,requestClock.ElapsedMilliseconds,"ok",useLocalConnection);
        return response;
      }
      catch(ProtocolException f)
      {
        RecordDiagnostic(mode,requestID,attempt,requestClock.ElapsedMilliseconds,f.DiagnosticCode,useLocalConnection);
        // Non-retryable failures and the final attempt rethrow at once.
        if(attempt>=attempts||!f.RetryRequest)throw;
        // Transport-level failures switch between proxy and direct for the next attempt. An
        // "http_" code means the server was reached, so the route is kept.
        if(preferred!=null&&!f.DiagnosticCode.StartsWith("http_",StringComparison.Ordinal))useLocalConnection=!useLocalConnection;
        // Backs off 400 ms after the first failure and 1100 ms after the second.
        Thread.Sleep(attempt==1?400:1100);
      }
    }
    // The final attempt either returns or rethrows, so the loop cannot fall through to this line.
    throw Invalid();
  }
  static Dictionary<string,object> Exchange(Uri u,string mode,string device,string key,string token,string challenge,string requestID,Uri proxy)
  {
    JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=8192};
    Dictionary<string,object> request=new Dictionary<string,object>();
    if(device!=null)request.Add("d",device);
    if(key!=null)request.Add("c",key);
    if(challenge!=null)request.Add("tok",challenge);
    byte[] body=Encoding.UTF8.GetBytes(serializer.Serialize(request));
    // The mode becomes the last path character, "a" for activation and "r" for heartbeat; the
    // rooted path replaces the endpoint's root.
    HttpWebRequest http=(HttpWebRequest)WebRequest.Create(new Uri(u,"/api/s/v2/v"+mode));
    http.Method="POST";
    // Loopback endpoints bypass every proxy; otherwise the request uses the given proxy or, when
    // it is null, the default one.
    if(u.IsLoopback)http.Proxy=null;
    else if(proxy!=null)http.Proxy=new WebProxy(proxy);
    http.ContentType="application/json";
    // Redirects, keep-alive and 100-continue are off, and short timeouts of 4.5 s overall and 3.5
    // s per read bound each attempt.
    http.AllowAutoRedirect=false;
    http.KeepAlive=false;
    http.ServicePoint.Expect100Continue=false;
    http.Timeout=4500;
    http.ReadWriteTimeout=3500;
    http.ContentLength=body.Length;
    http.Headers["X-Wellano-Request-Id"]=requestID;
    if(token!=null)http.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
    try
    {
      using(Stream requestStream=http.GetRequestStream())requestStream.Write(body,0,body.Length);
      using(HttpWebResponse response=(HttpWebResponse)http.GetResponse())
      {
        if(response.StatusCode!=HttpStatusCode.OK)throw Invalid();
        return Response(response,serializer);
      }
    }
    catch(WebException x)
    {
      // x.Response is null for transport failures, which are classified by WebExceptionStatus
      // below.
      using(HttpWebResponse error=x.Response as HttpWebResponse)
      {
        if(error==null)
        {
          if(u.IsLoopback&&x.Status==WebExceptionStatus.ConnectFailure)
            throw new ProtocolException("Wellano panel is not running on localhost:7627.",true,true,"local_panel_unavailable");
          switch(x.Status)
          {
            // An untrusted certificate is not retried, while a failed secure-channel negotiation
            // is.
            case WebExceptionStatus.TrustFailure:throw new ProtocolException("License server certificate is untrusted.",true,false,x.Status.ToString());
            case WebExceptionStatus.SecureChannelFailure:throw new ProtocolException("License server security negotiation failed.",true,true,x.Status.ToString());
            case WebExceptionStatus.NameResolutionFailure:
            case WebExceptionStatus.ConnectFailure:
            case WebExceptionStatus.ReceiveFailure:
            case WebExceptionStatus.SendFailure:
            case WebExceptionStatus.PipelineFailure:
            case WebExceptionStatus.RequestCanceled:
            case WebExceptionStatus.ConnectionClosed:
            case WebExceptionStatus.KeepAliveFailure:
            case WebExceptionStatus.Timeout:
            case WebExceptionStatus.ProxyNameResolutionFailure:throw Unavailable(true,x.Status.ToString());
            default:throw Unavailable(false,x.Status.ToString());
          }
        }
        int status=(int)error.StatusCode;
        // Rate limiting is reported but never retried.
        if(status==429)throw new ProtocolException("License validation is rate limited.",true,false,"rate_limited");
        if((status==403||status==409))
        {
          object message;
          // On 403 or 409 the "ms" field is a server message string, not a lifetime. A known
          // message ends the exchange without retry; otherwise the status falls through to its
          // http_ code.
          if(Response(error,serializer).TryGetValue("ms",out message))throw FailureMessage(message as string,device==null);
        }
        switch(status)
        {
          // Server and gateway errors are retryable; every other status is not.
          case 500:
          case 502:
          case 503:
          case 504:throw Unavailable(true,"http_"+status);
        }
        throw Unavailable(false,"http_"+status);
      }
    }
    catch(IOException)
    {
      throw Unavailable(true,"transport");
    }
    catch(SocketException x)
    {
      throw Unavailable(true,x.SocketErrorCode.ToString());
    }
  }
  static Dictionary<string,object> Response(HttpWebResponse response,JavaScriptSerializer serializer)
  {
    using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
    {
      // Reads at most 8193 characters; an empty read, or a full one that shows the body exceeds
      // 8192, is rejected.
      char[] body=new char[8193];
      int length;
      try{length=reader.ReadBlock(body,0,body.Length);}
      catch(IOException)
      {
        throw Unavailable(true,"response_truncated");
      }
      const int maximumResponseCharacters=8192;
      if(length==0||length==maximumResponseCharacters+1)throw Invalid();
      try
      {
        // Malformed JSON and a JSON null both end in Invalid.
        Dictionary<string,object> result=serializer.Deserialize<Dictionary<string,object>>(new String(body,0,length));
        if(result!=null)return result;
      }
      catch(ArgumentException){}
      catch(InvalidOperationException){}
      throw Invalid();
    }
  }
  static ProtocolException FailureMessage(string message,bool renewable)
  {
    // Maps known server messages to user-facing text. renewable is true when no device identity
    // was sent, which changes only the text for an invalid request.
    switch(message)
    {
      case "Invalid license key.":return new ProtocolException("Invalid license key.",false,false,message);
      case "The license is bound to another PC.":return new ProtocolException("This key is assigned to another PC.",false,false,message);
      case "The license is expired.":return new ProtocolException("The license is no longer valid.",false,false,message);
      case "This session already has an active license.":return new ProtocolException("One online Authorization is already active.",false,false,message);
      case "License admission is temporarily busy.":return new ProtocolException("License validation is busy. Please try again shortly.",false,false,message);
      case "The license request was invalid.":return new ProtocolException(renewable?"Wellano panel refused this request.":"This key cannot be validated.",false,false,message);
    }
    // Unknown messages become the generic Invalid, which is not retried.
    return Invalid();
  }
  static ProtocolException Unavailable(bool retry,string code)
  {
    return new ProtocolException("License validation is temporarily unavailable.",true,retry,code);
  }
  static Uri PlatformProxyFor(Uri endpoint)
  {
    if(endpoint.IsLoopback)return null;
    try
    {
      // An explicitly configured WebProxy default takes precedence, so no registry proxy is
      // returned.
      if(WebRequest.DefaultWebProxy is WebProxy)return null;
      using(RegistryKey key=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
      {
        // Returns null when the key is missing, when ProxyEnable holds a nonzero value, or when an
        // auto-config URL is set.
        if(key==null||((key.GetValue("ProxyEnable") as int?)??0)!=0||!String.IsNullOrWhiteSpace(key.GetValue("AutoConfigURL") as string))return null;
        string configured=key.GetValue("ProxyServer") as string;
        if(String.IsNullOrWhiteSpace(configured))return null;
        string server=configured.Trim();
        if(server.IndexOf('=')>=0)
        {
          server=null;
          foreach(string part in configured.Split(';'))
          {
            string item=part.Trim();
            if(item.StartsWith("http=",StringComparison.OrdinalIgnoreCase)){server=item.Substring(5).Trim();break;}
          }
        }
        if(String.IsNullOrEmpty(server))return null;
        Uri proxy;
        if(!Uri.TryCreate(server.StartsWith("http://",StringComparison.OrdinalIgnoreCase)?server:"http://"+server,UriKind.Absolute,out proxy)||proxy.Scheme!=Uri.UriSchemeHttp||!proxy.IsLoopback||proxy.AbsolutePath!="/"||proxy.UserInfo.Length>0||proxy.Query.Length>0||proxy.Fragment.Length>0)
          return null;
        IPAddress address;
        // The host must be a literal loopback IP address, so a name such as localhost is refused.
        return IPAddress.TryParse(proxy.DnsSafeHost,out address)&&IPAddress.IsLoopback(address)?proxy:null;
      }
    }
    catch(IOException){return null;}
    catch(UnauthorizedAccessException){return null;}
    catch(System.Security.SecurityException){return null;}
  }
  static void RecordDiagnostic(string mode,string requestID,int attempt,long elapsedMilliseconds,string code,bool usingLocalConnection)
  {
    try
    {
      lock(DiagnosticsLock)
      {
        string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Wellano");
        Directory.CreateDirectory(directory);
        string path=Path.Combine(directory,"license-client.log");
        // The lock serialises writers within the process, and the log is deleted and restarted
        // once it passes 64 KiB.
        if(File.Exists(path)&&new FileInfo(path).Length>65536)File.Delete(path);
        // Writes one tab-separated line per attempt: UTC time, mode, request id, attempt, result
        // code, duration and route.
        File.AppendAllText(path,DateTime.UtcNow.ToString("O")+"\t"+mode+"\t"+requestID+"\t"+attempt+"\t"+code+"\t"+elapsedMilliseconds+"ms\t"+(usingLocalConnection?"local":"direct")+Environment.NewLine);
      }
    }
    catch(IOException){}
    catch(UnauthorizedAccessException){}
  }
  static ProtocolException Invalid()
  {
    // Carries the invalid_response code and is never retried.
    return new ProtocolException("License response could not be verified.",true,false,"invalid_response");
  }
  Dictionary<string,object> Heartbeat()
  {
    // A heartbeat sends no key, so it carries no challenge, gets two attempts and authenticates
    // with the session token.
    return Exchange(endpoint,"r",device,null,session);
  }
}
}
