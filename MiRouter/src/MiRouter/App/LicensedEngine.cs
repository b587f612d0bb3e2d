using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MiRouter.Core;
namespace MiRouter.App;
internal sealed class LicensedEngine : IEngine {
 /// <summary>
 /// seats maps a console identity (normalised MAC, else IP) to its active controls; identities
 /// remembers each IP's identity so calls without a MAC reach the same seat. gate serialises all
 /// seat changes.
 /// </summary>
 IEngine engine; readonly SemaphoreSlim gate=new(1,1); readonly Dictionary<string,HashSet<string>> seats=new(StringComparer.OrdinalIgnoreCase); readonly Dictionary<string,string> identities=new(StringComparer.OrdinalIgnoreCase);
 public LicensedEngine(IEngine inner)=>engine=inner; public bool IsRunning=>engine.IsRunning;
 public Task StartAsync(CancellationToken token=default){LicenseGuard.EnsureValid();return engine.StartAsync(token);}
 /// <summary>
 /// Stopping the engine ends every control, so seats are released under the same gate.
 /// </summary>
 public async Task StopAsync(CancellationToken token=default){await gate.WaitAsync(token);try{await engine.StopAsync(token);seats.Clear();identities.Clear();}finally{gate.Release();}}
 public Task ObserveNetworkAsync(CancellationToken token=default)=>engine.ObserveNetworkAsync(token);
 public Task<ControlFilterHealth> GetFilterHealthAsync(string ip,CancellationToken token=default)=>engine.GetFilterHealthAsync(ip,token);
 public Task<IReadOnlySet<string>> GetBlockedIpsAsync(CancellationToken token=default)=>engine.GetBlockedIpsAsync(token);
 public Task<IReadOnlyDictionary<string,bool>> GetControlStatesAsync(string ip,CancellationToken token=default)=>engine.GetControlStatesAsync(ip,token);
 public Task<double?> GetSpeedLimitAsync(string ip,CancellationToken token=default)=>engine.GetSpeedLimitAsync(ip,token);
 public Task SetSpeedLimitAsync(string ip,double rate,CancellationToken token=default){LicenseGuard.EnsureValid();return engine.SetSpeedLimitAsync(ip,rate,token);}
 public Task SetDeviceBlockedAsync(string ip,bool on,CancellationToken token=default)=>Apply(ip,"block",on,null,()=>engine.SetDeviceBlockedAsync(ip,on,token),token);
 public Task SetControlAsync(string ip,string control,bool on,string? mac=null,CancellationToken token=default)=>Apply(ip,control,on,mac,()=>engine.SetControlAsync(ip,control,on,mac,token),token);
 /// <summary>
 /// Allows at most 6 distinct identities; one that already holds a seat may add controls. MAC
 /// "aa-bb" becomes "AA:BB". Bookkeeping changes only after the operation succeeds, and a seat is
 /// freed when its last control is switched off. Switching off never needs a licence check.
 /// </summary>
 async Task Apply(string ip,string control,bool on,string? mac,Func<Task> operation,CancellationToken token){await gate.WaitAsync(token);try{if(on)LicenseGuard.EnsureValid();string identity=!string.IsNullOrWhiteSpace(mac)?mac.Replace("-",":").ToUpperInvariant():identities.GetValueOrDefault(ip,ip);if(on&&!seats.ContainsKey(identity)&&seats.Count>=6)throw new InvalidOperationException("Tu licencia permite controlar hasta 6 consolas a la vez. Desactiva todos los controles de una para añadir otra.");await operation();identities[ip]=identity;if(on){if(!seats.TryGetValue(identity,out var active))seats[identity]=active=new();active.Add(control);}else if(seats.TryGetValue(identity,out var active2)){active2.Remove(control);if(active2.Count==0)seats.Remove(identity);}}finally{gate.Release();}}
}
