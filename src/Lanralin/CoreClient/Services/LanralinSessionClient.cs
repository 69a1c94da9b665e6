using System;
using Lanralin.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
  // Define a client class which exposes strongly typed methods
  // on the service interface
  class LanralinSessionClient : ClientBase<ILanralinSession>, ILanralinSession
  {
      // The constructor must call its base class with the binding and endpoint parameters;
      // these configuration items are exposed as constructor parameters.
      public LanralinSessionClient(Binding binding, EndpointAddress remoteAddress) :
          base(binding, remoteAddress)
      {}

      // Define the methods to wrap proxy calls
      public string Login(string userid,string token)
      {
          // Only Login catches errors. It logs them and returns null, so callers must check for
          // null.
          try
          {
              return Channel.Login(userid, token);
          }
          catch (Exception ex)
          {
              Logger.WriteError("LanralinSessionClient Login: {0}", ex.Message);
          }
          return null;
      }

      public SessionUser[] GetSessions()
      {
        // No catch here: communication faults reach the caller.
        return Channel.GetSessions();
      }

      public string RenewToken(string sid, string token)
      {
        return Channel.RenewToken(sid, token);
      }

      public string Disconnect(string sid)
      {
        return Channel.Disconnect(sid);
      }
  }
}
