/*
 * Holds a list of strings that WCF data contract serialization reads and writes as an XML
 * collection, with missing XML doc warnings suppressed.
 */
#pragma warning disable 1591

namespace ServiceReference
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.Runtime.Serialization.CollectionDataContractAttribute(Name="ArrayOfString", Namespace="http://licensing.vendor.example/", ItemName="string")]
    public class ArrayOfString : System.Collections.Generic.List<string> {
    }
}

#pragma warning restore 1591
