/*
 * Names a kernel source file together with the types it is built from. Equality goes by the
 * trimmed, upper-cased file name, so "a.cu" and " A.CU " are equal, while the cache key keeps the
 * stored case: "a.cu_CUDA." followed by the GPU type name.
 */
using System;
using System.Collections.Generic;
using Cudafy;
using CalneDor.Core;

internal sealed class KernelSource : IEquatable<KernelSource>
{
	private readonly string _fileName;

	private readonly IEnumerable<Type> _sourceTypes;

	public string FileName
	{
		get
		{
			return _fileName;
		}
	}

	public IEnumerable<Type> SourceTypes
	{
		get
		{
			return _sourceTypes;
		}
	}

	public string NormalizedFileName
	{
		get
		{
			return Normalize(FileName);
		}
	}

	public KernelSource(string name, IEnumerable<Type> types)
	{
		Checks.CheckFilename(name);
		Checks.CheckEnumerable(types);

		_fileName = name.Trim();
		_sourceTypes = types;
	}

	public static string Normalize(string fileName)
	{
		return fileName.Trim().ToUpperInvariant();
	}

	public string BuildCacheKey(eGPUType gpuType)
	{
		return FileName + "_CUDA" + "." + gpuType;
	}

	public bool Equals(KernelSource other)
	{
		return string.Equals(NormalizedFileName, other.NormalizedFileName, StringComparison.Ordinal);
	}
}
