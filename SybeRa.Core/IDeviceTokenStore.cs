/*
 * Fetch stage kinds, and a contract to load, save and clear one saved login.
 */
using System.Buffers.Binary;

namespace SybeRa.Core;


public enum FetchStageKind { WaitingForResponse, Receiving, Opening, Saving, Joining }

public interface IDeviceTokenStore
{
    SavedLogin Load();
    void Save(SavedLogin login);
    bool Clear();
}
