/*
 * Declares the handler signature for C-STORE request events, taking sender and arguments.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void CStoreRequestHandler(object Sender, CStoreRequestArgs e);
}
