using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Android.Runtime;
#pragma warning disable 1591

namespace Core
{
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.Resource
	{
	}
}
#pragma warning restore 1591
