/*
 * Three plugin update levels: none, available, or required.
 */
using System.Text.Json;

namespace SybeRa.Core;


public enum PluginUpdateLevel { None, Available, Required }
