// Stand-in for the navigator client library's ICNException (IBM.ECM.NavigatorNet): a refusal
// from the navigator server, with the server's error number and explanation.
using System;

namespace IBM.ECM.NavigatorNet.Model
{
    public class ICNException : Exception
    {
        public ICNException(string number, string explanation) : base(number + ": " + explanation)
        {
            Number = number;
            Explanation = explanation;
        }

        public string Number { get; private set; }
        public string Explanation { get; private set; }
    }
}
