using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using log4net;

using Watermark.Models;
using Watermark.UploadProviders;
using System.Drawing;

using Guid = System.Guid;

class WatermarkProcessor : ProcessorBase
{
    private readonly Guid _imageFormatId;
    private readonly IImageSaver _imageSaver;
    private readonly ILog _logger;

    public WatermarkProcessor(ILog logger, Guid imageFormatId)
    {
        _logger = logger;
        _imageFormatId = imageFormatId;
        _imageSaver = new FileSignProvider(logger);
    }

    public void GenerateWatermarkedImages(WatermarkContext context, WatermarkRequest request, ProcessingProgress progress)
    {
        if (!CommonMethods.IsExistingFilePath(request.ImageSource))
        {
            throw new FileLoadException(string.Format("No watermark image found! Please check the selection for missing removed image! If no: Try to remove existing Watermarks and set a new one!", request));
        }

        if (request.Session.Profiles.All(profile => !profile.Enabled))
        {
            return;
        }

        if (request.Session.Profiles.All(profile => !profile.FileSaveToFileEnabled && (!profile.UploadEnable || profile.UploadProviderCredentials.All(credential => !credential.Enabled))))
        {
            return;
        }

        // If any profile requires it obtain the watermarked copy of the original image
        bool watermarkedCopyRequired = request.Session.Profiles.Any(profile => profile.Enabled && (!profile.ResizeBeforeWatermark || !profile.ResizeEnable));

        // Obtain the Original Image
        using (var originalImg = CommonMethods.LoadImage(request.ImageSource, request.Session.UseEmbeddedColourInformation))
        {
            if (originalImg == null)
            {
                throw new Exception(ResourceStrings.LocalizedText074);
            }

            Image original = null;
            if (watermarkedCopyRequired)
            {
                _logger.Debug(string.Format("Applying watermark to image source {0}", request));
                original = (Image)originalImg.Clone();
                context.ApplyWatermark(request, original, false);
            }

            try
            {
                // Now we can loop through our profiles and apply them
                foreach (var profile in request.Session.Profiles)
                {
                    if (!profile.Enabled) continue;

                    if (!profile.FileSaveToFileEnabled && (!profile.UploadEnable || profile.UploadProviderCredentials.All(credential => !credential.Enabled))) continue;

                    _logger.Debug(string.Format("Processing profile {0}", profile.Name));
                    ExportProfile(request, context, profile, originalImg, original, progress);
                }
            }
            finally
            {
                if (original != null)
                    original.Dispose();
                GC.Collect();
            }
        }
    }

    protected void ExportProfile(WatermarkRequest request, WatermarkContext context, Profile profile, Image original, Image watermarkImage, ProcessingProgress progress)
    {
        Image profileImage = null;
        bool deleteOutput = false;

        FileInfo outputFile = null;
        try
        {
            outputFile = GetOutputFile(request, profile);
            if (outputFile == null)
            {
                return;
            }

            deleteOutput = !profile.FileSaveToFileEnabled || string.IsNullOrEmpty(profile.FileDestination);

            profileImage = CreateProfileImage(request, context, profile, original, watermarkImage);

            ApplyImageFormatSettings(request, profile, profileImage);
            SaveOutputImage(request, profile, outputFile, profileImage);

            PublishFilesToProfileProviders(profile, outputFile, progress);
        }
        finally
        {
            try
            {
                if (outputFile != null && deleteOutput && File.Exists(outputFile.FullName))
                {
                    outputFile.Delete();
                }
            }
            catch (Exception innerEx)
            {
                _logger.Error((object)"Unable to clean up output", innerEx);
            }

            if (profileImage != null)
                profileImage.Dispose();
            GC.Collect();
        }
    }

    private void PublishFilesToProfileProviders(Profile profile, FileInfo outputFile, ProcessingProgress progress)
    {
        if (!profile.UploadEnable)
            return;

        foreach(var providerSetting in profile.UploadProviderCredentials)
        {
            if (providerSetting.UploadDestination == null) continue;

            if (String.IsNullOrEmpty(providerSetting.UploadPath)) continue;
            if (!providerSetting.Enabled) continue;

            progress.AddProcessingFile(string.Format(ResourceStrings.UploadingFile, providerSetting.Provider.ProviderName, outputFile.FullName));
            var task = providerSetting.Provider.PublishFileAsync(providerSetting, providerSetting.UploadDestination, outputFile.Name, outputFile.FullName, true);
            task.Wait();

            _logger.Debug(string.Format("Uploaded {0} file {1}", providerSetting.ProviderName, outputFile.FullName));
        }
    }

    private void SaveOutputImage(WatermarkRequest request, Profile profile, FileInfo outputFileInfo, Image profileImage)
    {
        _logger.Debug(string.Format("Saving Image: {0}", outputFileInfo.FullName));
        ImageCodecs.SaveImage(profileImage, outputFileInfo.FullName, profile.ImageFormatOriginal ? 100L : profile.ImageFormatOutputQuality);

        if (profile.ImageFormatPreserveExif)
        {
            _imageSaver.PreserveExifData(request.ImageSource, outputFileInfo.FullName);
        }
    }

    private FileInfo GetOutputFile(WatermarkRequest request, Profile profile)
    {
        string path;
        if (profile.FileSaveToFileEnabled)
        {
            path = profile.FileDestination;
        }
        else
        {
            path = Path.GetTempPath();
        }
        if (profile.FileMaintainFolderStructure && !string.IsNullOrEmpty(request.Caption))
        {
            path = string.Format("{0}{1}", path, request.Caption);
        }

        DirectoryInfo directoryInfo = new DirectoryInfo(path);
        if (!directoryInfo.Exists)
        {
            directoryInfo.Create();
        }

        FileInfo originalFile = new FileInfo(request.ImageSource);
        StringBuilder stringBuilder = new StringBuilder();
        if (profile.FileRenameFiles)
        {
            if (!string.IsNullOrEmpty(profile.FilePrefix))
            {
                stringBuilder.Append(profile.FilePrefix);
            }
            if (profile.FileCounterStart.HasValue)
            {
                lock (profile)
                {
                    stringBuilder.Append((object)profile.FileCounterStart);
                    profile.FileCounterStart += profile.FileCounterIncrement;
                }
            }
        }
        if (stringBuilder.Length < 1)
        {
            stringBuilder.Append(originalFile.Name.Remove(originalFile.Name.Length - originalFile.Extension.Length, originalFile.Extension.Length));
        }

        string str = originalFile.Extension;
        if (profile.ImageFormatOriginal)
        {
            str = ImageCodecs.FindExtensionByFormatId(_imageFormatId);
        }
        else if (profile.ImageFormatOutputFormat.HasValue)
        {
            str = string.Format(".{0}", ImageCodecs.FindExtensionByFormatId(profile.ImageFormatOutputFormat.Value));
        }

        stringBuilder.Append(str);
        var path2 = Path.Combine(directoryInfo.FullName, stringBuilder.ToString());
        var fileInfo = new FileInfo(path2);
        bool flag = profile.FileSaveToFileEnabled && !profile.FileOverwriteExistingFiles;
        if (flag && fileInfo.Exists)
        {
            return null;
        }

        return fileInfo;
    }

    private static Image CreateProfileImage(WatermarkRequest request, WatermarkContext context, Profile profile, Image original, Image watermarkImage)
    {
        Image profileImage = null;
        if (profile.ResizeEnable)
        {
            if (profile.ResizeBeforeWatermark)
            {
                using (Image image = (Image)original.Clone())
                {
                    if (profile.ResizePreserveAspect)
                    {
                        if (profile.ResizeFormatWidth < profile.ResizeFormatHeight)
                        {
                            profileImage = CommonMethods.ResizeImage(image, profile.ResizeFormatWidth, null);
                        }
                        else
                        {
                            profileImage = CommonMethods.ResizeImage(image, null, profile.ResizeFormatHeight);
                        }
                    }
                    else
                    {
                        profileImage = CommonMethods.ResizeImage(image, profile.ResizeFormatWidth, profile.ResizeFormatHeight);
                    }
                }
                context.ApplyWatermark(request, profileImage, false);
            }
            else
            {
                profileImage = (Image)watermarkImage.Clone();
                if (profile.ResizePreserveAspect)
                {
                    if (profile.ResizeFormatWidth < profile.ResizeFormatHeight)
                    {
                        profileImage = CommonMethods.ResizeImage(profileImage, profile.ResizeFormatWidth, null);
                    }
                    else
                    {
                        profileImage = CommonMethods.ResizeImage(profileImage, null, profile.ResizeFormatHeight);
                    }
                }
                else
                {
                    profileImage = CommonMethods.ResizeImage(profileImage, profile.ResizeFormatWidth, profile.ResizeFormatHeight);
                }
            }
        }
        else
        {
            profileImage = (Image)watermarkImage.Clone();
        }
        return profileImage;
    }

    private void ApplyImageFormatSettings(WatermarkRequest request, Profile profile, Image image)
    {
        if (profile.ImageFormatCustomDpi && profile.ImageFormatDpi > 0)
        {
            ((Bitmap)image).SetResolution((float)profile.ImageFormatDpi, (float)profile.ImageFormatDpi);
        }

        if (profile.ImageFormatSaveasGreyscale)
        {
            CommonMethods.ApplyColorMatrix(image);
        }
    }
}
