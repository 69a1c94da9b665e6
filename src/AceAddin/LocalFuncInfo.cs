/*
 * Describes a locally handled function call by its name, arguments and result value, and
 * recognises the two names acecore and acexll as local, ignoring case.
 */
namespace AceAddin {

	public class LocalFuncInfo
    {

        public LocalFuncInfo() { 
        }

        public LocalFuncInfo(string name, string[] args) {
            FuncName = name;
            Args = args;
        }
		
		
        public string FuncName { get; set; }
        public object Value { get; set; }
        public string[] Args { get; set; }

        public static bool IsLocalFunc(string func)
        {

            if (string.IsNullOrEmpty(func))
                return false;

            switch (func.ToLower())
            {
                case "acecore":
                case "acexll":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each element is followed by a comma, so a and b give "a,b," and an empty array gives an
        /// empty string.
        /// </summary>
        public static string ArrayToString(string[] ary)
        {
            var s = "";
            for (int i = 0; i < ary.Length; i++)
            {
                s += ary[i] + ",";
            }
            return s;
        }
    }

}
