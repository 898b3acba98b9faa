using System.Collections.Generic;
using Elvabex.Core;

namespace Elvabex.Plugin;

///<summary>What a shapefile cut became: the files written and the count skipped.</summary>
internal sealed class ShpResult
{
	public List<ShpFile> Files = new();
	public int Skipped;
}

internal sealed class ShpFile
{
	public string Layer;
	public string Name;
	public ShpKind Kind;
	public int Count;
}
