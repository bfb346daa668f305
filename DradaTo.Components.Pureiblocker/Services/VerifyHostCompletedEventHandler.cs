using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Web.Services;

namespace DradaTo.Components.Pureiblocker.Services 
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void VerifyHostCompletedEventHandler(object sender, VerifyHostCompletedEventArgs e);
}
