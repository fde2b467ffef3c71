namespace SybeRa.Core;
