/*
 * Checks a session and collects every problem into a list instead of stopping at the first, so an
 * empty result means the session passed. Each ValidationError names the property and model type at
 * fault and carries a localised message. Errors about a particular layer or profile also carry
 * that object; session-wide ones carry none. Checks run in this order: missing sources, layers and
 * profiles, then layer counters, whether any profile is active, and finally each profile's file
 * and upload settings.
 */
using System.Collections.Generic;
using System.Linq;
using Watermark.Models;

namespace Watermark.Lib
{
    class SessionValidator
    {
        public IEnumerable<ValidationError> ValidateSession(Session session)
        {
            var validationErrors = new List<ValidationError>();

            if (!session.ImageSources.Any())
                validationErrors.Add(new ValidationError("SourceLocation", typeof(ImageSource), I8n.Strings.Val_ImageSource));

            if (!session.Layers.Any())
                validationErrors.Add(new ValidationError("Name", typeof(Layer), I8n.Strings.Val_NoLayers));

            if (!session.Profiles.Any())
                validationErrors.Add(new ValidationError("Enabled", typeof(Profile), I8n.Strings.Val_NoProfiles));

            // A layer whose text counter increments needs a start value; an increment of 0 or less
            // needs none.
            foreach (Layer layer in session.Layers)
                if ((layer.TextCounterIncrement > 0) && layer.TextCounterStart == null)
                {
                    validationErrors.Add(new ValidationError("TextCounterStart", typeof(Layer), I8n.Strings.Val_LayerMissingCounterStart, layer));
                }

            // All is true for an empty list, so a session with no profiles gets both this error
            // and the earlier one for having no profiles.
            if (session.Profiles.All(p => !p.FileSaveToFileEnabled && !p.UploadEnable))
                validationErrors.Add(new ValidationError("Enabled", typeof(Profile), I8n.Strings.Val_NoActiveProfiles));

            foreach (Profile profile in session.Profiles)
            {
                if (profile.FileSaveToFileEnabled)
                {
                    if (string.IsNullOrEmpty(profile.FileDestination))
                        validationErrors.Add(new ValidationError("FileDestination", typeof(Profile), I8n.Strings.Val_ProfileNoDestination, profile));

                    // File renaming needs a prefix, a counter start and an increment of at least
                    // 1; none of these is checked when renaming is off.
                    if (profile.FileRenameFiles && string.IsNullOrEmpty(profile.FilePrefix))
                        validationErrors.Add(new ValidationError("FilePrefix", typeof(Profile), I8n.Strings.Val_ProfileNoPrefix, profile));

                    if (profile.FileRenameFiles && profile.FileCounterStart == null)
                        validationErrors.Add(new ValidationError("FileCounterStart", typeof(Profile), I8n.Strings.Val_ProfileNoPrefixStart, profile));

                    if (profile.FileRenameFiles && profile.FileCounterIncrement < 1)
                        validationErrors.Add(new ValidationError("FileCounterIncrement", typeof(Profile), I8n.Strings.Val_ProfileNoPrefixIncrement, profile));
                }

                if (profile.UploadEnable)
                {
                    // Only enabled credentials are checked, so an upload profile with no enabled
                    // credentials, or none at all, adds no error here.
                    foreach (var credential in profile.UploadProviderCredentials)
                    {
                        if (!credential.Enabled)
                            continue;

                        // The message is formatted with the provider's name so the user can tell
                        // which connection is missing.
                        if (!credential.HasConnected)
                            validationErrors.Add(new ValidationError("HasConnected", typeof(UploadProviders.UploadProviderCredential), 
                                string.Format(I8n.Strings.Val_UploadEnabledNotConnected, credential.ProviderName), profile));
                    }
                }
            }

            return validationErrors;
        }
    }
}
