using System.Collections.Generic;
using System.Linq;
using Watermark.Models;

namespace Watermark.Lib
{
    class SessionValidator
    {
        /// <summary>
        /// Collects every problem rather than stopping at the first, so all can be shown together;
        /// an empty result means the session can run.
        /// </summary>
        public IEnumerable<ValidationError> ValidateSession(Session session)
        {
            var validationErrors = new List<ValidationError>();

            if (!session.ImageSources.Any())
                validationErrors.Add(new ValidationError("SourceLocation", typeof(ImageSource), I8n.Strings.Val_ImageSource));

            if (!session.Layers.Any())
                validationErrors.Add(new ValidationError("Name", typeof(Layer), I8n.Strings.Val_NoLayers));

            if (!session.Profiles.Any())
                validationErrors.Add(new ValidationError("Enabled", typeof(Profile), I8n.Strings.Val_NoProfiles));

            foreach (Layer l in session.Layers)
                if ((l.TextCounterIncrement > 0) && l.TextCounterStart == null)
                {
                    validationErrors.Add(new ValidationError("TextCounterStart", typeof(Layer), I8n.Strings.Val_LayerMissingCounterStart, l));
                }

            // Also true when there are no profiles, so an empty session reports both missing and
            // inactive profiles.
            if (session.Profiles.All(p => !p.FileSaveToFileEnabled && !p.UploadEnable))
                validationErrors.Add(new ValidationError("Enabled", typeof(Profile), I8n.Strings.Val_NoActiveProfiles));

            foreach (Profile tp in session.Profiles)
            {
                if (tp.FileSaveToFileEnabled)
                {
                    if (string.IsNullOrEmpty(tp.FileDestination))
                        validationErrors.Add(new ValidationError("FileDestination", typeof(Profile), I8n.Strings.Val_ProfileNoDestination, tp));

                    // Renaming builds names from prefix, start and increment, so each is checked
                    // only when renaming is on.
                    if (tp.FileRenameFiles && string.IsNullOrEmpty(tp.FilePrefix))
                        validationErrors.Add(new ValidationError("FilePrefix", typeof(Profile), I8n.Strings.Val_ProfileNoPrefix, tp));

                    if (tp.FileRenameFiles && tp.FileCounterStart == null)
                        validationErrors.Add(new ValidationError("FileCounterStart", typeof(Profile), I8n.Strings.Val_ProfileNoPrefixStart, tp));

                    // An increment below 1 would repeat or reverse numbers and produce colliding
                    // file names.
                    if (tp.FileRenameFiles && tp.FileCounterIncrement < 1)
                        validationErrors.Add(new ValidationError("FileCounterIncrement", typeof(Profile), I8n.Strings.Val_ProfileNoPrefixIncrement, tp));
                }

                if (tp.UploadEnable)
                {
                    foreach (var credential in tp.UploadProviderCredentials)
                    {
                        // Disabled credentials are ignored even when unconnected; only enabled
                        // providers must have connected.
                        if (!credential.Enabled)
                            continue;

                        if (!credential.HasConnected)
                            validationErrors.Add(new ValidationError("HasConnected", typeof(UploadProviders.UploadProviderCredential), 
                                string.Format(I8n.Strings.Val_UploadEnabledNotConnected, credential.ProviderName), tp));
                    }
                }
            }

            return validationErrors;
        }
    }
}
