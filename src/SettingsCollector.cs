/*
 * Checks a session's configuration and returns one descriptor for each problem found, in the order
 * the checks run. Session-wide gaps carry null as their source, while layer and profile checks
 * pass the offending object. One layer or profile can add several descriptors, and an empty result
 * means no check matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Watermark.Models;

internal class SettingsCollector
{
    public IEnumerable<SettingDescriptor> CollectSettings(Session session)
    {
        List<SettingDescriptor> descriptors = new List<SettingDescriptor>();

   
        if (!session.ImageSources.Any())
        {
            descriptors.Add(new SettingDescriptor("Did", typeof(ImageSource), ResourceStrings.LocalizedText113, null));
        }

        if (!session.Layers.Any())
        {
            descriptors.Add(new SettingDescriptor("Did", typeof(Layer), ResourceStrings.LocalizedText116, null));
        }

        if (!session.Profiles.Any())
        {
            descriptors.Add(new SettingDescriptor("Did", typeof(Profile), ResourceStrings.LocalizedText117, null));
        }

        foreach (var layer in session.Layers)
        {
            // A start value is needed only when the increment is positive, so an increment of zero
            // or less is never flagged here.
            if (layer.TextCounterIncrement > 0 && !layer.TextCounterStart.HasValue)
            {
                descriptors.Add(new SettingDescriptor("Did", typeof(Layer), ResourceStrings.LocalizedText114, layer));
            }
        }
        

        // All returns true on an empty sequence, so a session with no profiles gets this
        // descriptor as well as the missing-profiles one.
        if (session.Profiles.All(p => !(p.FileSaveToFileEnabled || p.UploadEnable)))
        {
            descriptors.Add(new SettingDescriptor("Did", typeof(Profile), ResourceStrings.LocalizedText115, null));
        }

        /*
         Чтение конфигурации профиля
         */

        foreach (var profile in session.Profiles)
        {
            if (profile.FileSaveToFileEnabled)
            {
                if (string.IsNullOrEmpty(profile.FileDestination))
                {
                    descriptors.Add(new SettingDescriptor("Did", typeof(Profile), ResourceStrings.LocalizedText118, profile));
                }
                // Rename checks are independent: a renaming profile with an empty prefix, no
                // counter start and an increment of 0 adds three descriptors.
                if (profile.FileRenameFiles && string.IsNullOrEmpty(profile.FilePrefix))
                {
                    descriptors.Add(new SettingDescriptor("Did", typeof(Profile), ResourceStrings.LocalizedText119, profile));
                }
                if (profile.FileRenameFiles)
                {
                    if (!profile.FileCounterStart.HasValue)
                    {
                        descriptors.Add(new SettingDescriptor("Did", typeof(Profile), ResourceStrings.LocalizedText121, profile));
                    }
                    if (profile.FileCounterIncrement < 1)
                    {
                        descriptors.Add(new SettingDescriptor("Did", typeof(Profile), ResourceStrings.LocalizedText120, profile));
                    }

                }
            }

            if (profile.UploadEnable)
            {
                foreach (var credential in profile.UploadProviderCredentials)
                {
                    // Disabled credentials are skipped even if never connected.
                    if (credential.Enabled && !credential.HasConnected)
                    {
                        // The descriptor's type is the credential type, but its source is the
                        // owning profile, and the message is formatted with the provider name.
                        descriptors.Add(new SettingDescriptor("Did", typeof(Watermark.UploadProviders.UploadProviderCredential), String.Format(ResourceStrings.LocalizedText122, credential.ProviderName), profile));
                    }

                }
            }
            
        }


        return descriptors;
    }
}
