// Stand-in for the host engine's type libraries CAOPROVLib and CONTROLLERLib, which can't be had
// here. Only what src/ names: the controller's event interface. Nothing in src/ uses a type of
// CONTROLLERLib, so that namespace is only declared.
using ORiN2.ManagedCaoProvBase;

namespace CAOPROVLib
{
    /// <summary>The controller's event interface; CaoManagedProvControllerBase.OnMessage raises it.</summary>
    public interface _ICaoProvControllerEvents
    {
        void OnMessage(CaoManagedProvMessageBase pMsg);
    }
}

namespace CONTROLLERLib
{
    internal static class NamespaceDeclaration
    {
    }
}
