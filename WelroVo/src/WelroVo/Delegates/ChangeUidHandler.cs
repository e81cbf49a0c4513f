/*
 * Callback that receives only ChangeUidArgs, with no sender parameter, and returns nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void ChangeUidHandler(
            ChangeUidArgs e
        );
}
