/*
 * Lists the operations to create, load, list, rename, update and delete tuning profiles. In
 * ClientTuningProfiles, Initialize sets the database path that the other calls use.
 */
namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;

    public interface IClientTuningProfiles
    {
        ClientTuningProfile CreateProfile(ClientTuningProfile profile);

        void DeleteProfile(ClientTuningProfile profile);

        List<ClientTuningProfile> GetProfiles();

        bool Initialize(string overrideFileLocation);

        ClientTuningProfile LoadProfile(Guid id);

        void RenameProfile(Guid profileId, string newName);

        void ShallowUpdate(ClientTuningProfile p);

        void UpdateProfile(ClientTuningProfile profile);
    }
}
