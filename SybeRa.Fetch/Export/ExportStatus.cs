using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;

namespace SybeRa.Fetch.Export;
/// <summary>
/// These enums have no explicit values, so reordering members changes their underlying integers.
/// </summary>
public enum ExportFileState { Present, Missing, Deleted }
public enum FacesStatus { Included, Pending, Unavailable }
public enum ExportStatus { Complete, FacesPending, Partial, Expired, Superseded }
