// Empty stand-ins for the WPF namespaces that linked source files open but do not use,
// so they compile unchanged on plain net10.0.
namespace System.Windows { }
namespace System.Windows.Controls { }
namespace System.Windows.Controls.Primitives { }
namespace System.Windows.Media { }
namespace System.Windows.Media.Effects { }
