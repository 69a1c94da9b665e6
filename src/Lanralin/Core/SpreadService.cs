/*
 * Declares the service contracts and enums shared by client and server. ISpreadService takes a
 * session id on each of its Rtd, RtdList and GetStatus operations, while ILanralinSession exposes
 * login, token renewal, disconnect and session listing as HTTP GET operations whose query values
 * bind through UriTemplate placeholders and whose bare results return as JSON.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Windows.Forms;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
  //============================================================================//
  // Type of user button/menu commands for toren
  //============================================================================//
  public enum UserActionType
  {
    [EnumMember]
    None,
    [EnumMember]
    NewGroup,
    [EnumMember]
    NewElement,
    [EnumMember]
    AddElementToGroup,
    [EnumMember]
    EditGroup,
    [DataMember]
    EditElement,
    [DataMember]
    RemoveElement,
    [DataMember]
    DeleteGroup
  }

  public enum ExecutionType
  {
    Regular,
    Simulation
  }

	//============================================================================//
	//============================================================================//
	[ServiceContract(Namespace="")]
	public interface ISpreadService
	{
		[OperationContract]
		string Rtd(string sid, string topic, string cellContext, string[] args);
		[OperationContract]
		string[] RtdList(string sid, SpreadFuncInfo[] funcs);
    [OperationContract]
    string GetStatus(string sid);
	}

  [ServiceContract(Namespace="aonline")]
  public interface ILanralinSession
  {
    /// <summary>
    /// Names in braces must match the method's parameter names, e.g. {userid} binds userid and
    /// {token} binds token; renaming one side without the other breaks the binding.
    /// </summary>
    [OperationContract]
    [WebGet( UriTemplate="login?u={userid}&t={token}", BodyStyle=WebMessageBodyStyle.Bare, ResponseFormat=WebMessageFormat.Json)]
    string Login(string userid, string token);

    [OperationContract]
    [WebGet( UriTemplate="renewtoken?session={sid}&t={token}", BodyStyle=WebMessageBodyStyle.Bare, ResponseFormat=WebMessageFormat.Json)]
    string RenewToken(string sid, string token);

    [OperationContract]
    [WebGet( UriTemplate="disconnect?session={sid}", BodyStyle=WebMessageBodyStyle.Bare, ResponseFormat=WebMessageFormat.Json)]
    string Disconnect(string sid);

    /// <summary>
    /// GetSessions takes no parameters, so its template has no query string, and its SessionUser
    /// records come back as a JSON array.
    /// </summary>
    [OperationContract]
    [WebGet (UriTemplate="getsessions", BodyStyle=WebMessageBodyStyle.Bare, ResponseFormat=WebMessageFormat.Json)]
    SessionUser[] GetSessions();
  }
}// namespace Lanralin.Core
