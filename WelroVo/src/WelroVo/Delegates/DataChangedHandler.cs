/*
 * Callback that takes only the sender object, with no event arguments.
 */
namespace WelroVo.Delegates
{
    public delegate void DataChangedHandler(object Sender);
}
