using System.Reflection;

[assembly:AssemblyVersionAttribute("1.0.12002.0")]
[assembly:AssemblyFileVersionAttribute("12.2.18262.0")]
