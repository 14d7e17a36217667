namespace Aspose.Pdf { internal class _Placeholder {} }
