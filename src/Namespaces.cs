// Namespaces that the files name and that hold nothing yet.
namespace KS.Plugin { }
namespace VALSANO.Net.Data.Models { }
