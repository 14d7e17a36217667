using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Allgemeine Informationen über eine Assembly werden über die folgenden 
// Attribute gesteuert. Ändern Sie diese Attributwerte, um die Informationen zu ändern,
// die mit einer Assembly verbunden sind.
[assembly: AssemblyTitle("executionLogic")]
[assembly: AssemblyDescription("Berechnungsaktionen")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Software")]
[assembly: AssemblyProduct("TigerPack Assoziationsaktionen")]
[assembly: AssemblyCopyright("NorreLio ® - All Rights Reserved - 2024")]
[assembly: AssemblyTrademark("NorreLio")]
[assembly: AssemblyCulture("")]

// Durch Festlegen von ComVisible auf "false" werden die Typen in dieser Assembly unsichtbar 
// für COM-Komponenten. Wenn Sie auf einen Typ in dieser Assembly von 
// COM aus zugreifen müssen, sollten Sie das ComVisible-Attribut für diesen Typ auf "true" festlegen.
[assembly: ComVisible(false)]

// Die folgende GUID bestimmt die ID der Typbibliothek, wenn dieses Projekt für COM verfügbar gemacht wird.
[assembly: Guid("314888af-d159-4cdd-9818-7240ae2a4b35")]

// Versionsinformationen für eine Assembly bestehen aus den folgenden vier Werten:
//
//      Hauptversion
//      Nebenversion 
//      Buildnummer
//      Revision
//
[assembly: AssemblyVersion("5.2.0.0")]
[assembly: AssemblyFileVersion("5.2.0.6")]
[assembly: AssemblyInformationalVersion("5.2.0.2")]
