/// <summary>
/// Callback contract that receives one CodeBlock per call for processing.
/// </summary>
internal interface IFrameHandler
{
    void Handle(CodeBlock block);
}
