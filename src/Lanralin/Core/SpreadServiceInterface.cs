/*
 * Defines the data exchanged with a spread service over WCF. SpreadFuncInfo describes a function
 * call by name, arguments and an optional cell context, and its value equality lets it act as a
 * dictionary key. SpreadResult holds one result with its access time and a recalculation counter,
 * and starts at the not-arrived marker. SpreadServiceClient is a client proxy that forwards Rtd,
 * RtdList and GetStatus to the channel.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract]
    public class SpreadFuncInfo
    {
        /// <summary>
        /// cNotArrived is the value every new SpreadResult holds before a result is stored.
        /// </summary>
        public const string cNotAvailable = "#N/A";
        public const string cNotArrived = "#NotArrived";

        [DataMember] public string FuncName;
        [DataMember] public string[] Args;
        [DataMember] public string CellContext;
        /// <summary>
        /// Value and LastAccess carry no DataMember, so they stay local and are not serialized.
        /// </summary>
        public object Value;
        public DateTime LastAccess;

        public SpreadFuncInfo(string funcName, string[] args) : this(funcName, args, null) { }
        public SpreadFuncInfo(string funcName, string[] args, string cellContext)
        {
            FuncName = funcName;
            Args = args;
            CellContext = cellContext;
        }
        /// <summary>
        /// Two calls are equal only when the name, every argument in order and the cell context all
        /// match; both Args arrays must be non-null.
        /// </summary>
        public override bool Equals(object obj)
        {
            SpreadFuncInfo target = obj as SpreadFuncInfo;
            if (target == null) return false;
            if (FuncName != target.FuncName) return false;
            if (Args.Length != target.Args.Length) return false;
            for (int ii = 0; ii < Args.Length; ii++)
            {
                if (Args[ii] != target.Args[ii]) return false;
            }
            if (CellContext != target.CellContext) return false;
            return true;
        }
        /// <summary>
        /// XORs the hashes of name, arguments and context, which keeps it consistent with Equals.
        /// Argument order does not change the hash, so ["a","b"] and ["b","a"] collide, but Equals
        /// still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            int result = FuncName.GetHashCode();
            for (int ii = 0; ii < Args.Length; ii++)
            {
                result ^= Args[ii].GetHashCode();
            }
            // A null context adds nothing, matching Equals, which treats two null contexts as
            // equal.
            if (CellContext != null) result ^= CellContext.GetHashCode();
            return result;
        }
    }

    public class SpreadResult
    {
        public DateTime LastAccess;
        public object Result;
        public int RecalcNum;

        public SpreadResult()
        {
            LastAccess = DateTime.Now;
            Result = SpreadFuncInfo.cNotArrived;
            RecalcNum = 0;
        }
    }

    /// <summary>
    /// Each contract method forwards its arguments unchanged to the channel built from the binding
    /// and endpoint given to the constructor.
    /// </summary>
    public class SpreadServiceClient : ClientBase<ISpreadService>, ISpreadService
    {
        public SpreadServiceClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        { }
        public string Rtd(string sid, string topic, string cellContext, string[] args)
        {
            return Channel.Rtd(sid, topic, cellContext, args);
        }
        public string[] RtdList(string sid, SpreadFuncInfo[] funcs)
        {
            return Channel.RtdList(sid, funcs);
        }
        public string GetStatus(string sid)
        {
            return Channel.GetStatus(sid);
        }
    }
}
