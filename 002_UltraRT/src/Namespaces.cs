// Sub-namespaces that some files import; no type lives in them yet.
namespace UltraRT.Native { }
namespace UltraRT.Runtime { }
namespace UltraRT.Config { }
namespace UltraRT.Render { }
namespace UltraRT.Output { }
