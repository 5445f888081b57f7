/*
 * The batch and preview engine. Run builds one job per image of the session's sources and hands
 * them to named worker threads, which export each image through every enabled profile: load it,
 * draw the layers, resize, set DPI and greyscale, save it under the profile's name and format
 * (with the source's EXIF data when asked), then upload it to the profile's providers.
 * GeneratePreview renders the selected image with the session's layers for the main window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using Watermark.I8n;
using Watermark.Lib;
using Watermark.Models;

namespace Watermark.Processing;

/// <summary>
/// Worker threads share the job queue, the live worker count and the stop flag. The preview path
/// shares only the preview cache and PreviewImage, which is swapped under PreviewImageSync.
/// </summary>
internal class Processor : IProcessor
{
    /// <summary>
    /// Encoder Guid used to name the output extension when a profile sets no output format of its
    /// own.
    /// </summary>
    private readonly Guid _imageFormatId;
    private readonly ILayerProcessor _layerProcessor;
    private readonly ILog _logger;
    /// <summary>
    /// Shown when no image source is selected, or when the selected image cannot be loaded.
    /// </summary>
    private readonly Image _defaultPreviewImage;
    /// <summary>
    /// Keeps the last decoded preview source, so repeated previews of the same path and quality
    /// skip decoding.
    /// </summary>
    private readonly CachedImage _previewCache;
    /// <summary>
    /// Shared by all worker threads; every enqueue, dequeue and count check locks on the queue
    /// itself.
    /// </summary>
    private readonly Queue<Job> _jobs = new Queue<Job>();
    /// <summary>
    /// Set to NumberOfWorkers before any thread starts. Each worker decrements it once as it exits,
    /// and the worker that brings it to zero finishes the run.
    /// </summary>
    private int _activeWorkers;
    /// <summary>
    /// Volatile so that workers see Stop's write. Workers check it only before taking the next job,
    /// so the job in progress still completes.
    /// </summary>
    private volatile bool _stopRequested;

    public Processor(ILog logger, Image defaultPreviewImage, int numberOfWorkers, Guid imageFormatId)
    {
        _logger = logger;
        _imageFormatId = imageFormatId;
        _defaultPreviewImage = defaultPreviewImage;
        _layerProcessor = new LayerProcessor(logger);
        _previewCache = new CachedImage(logger, "Preview");
        NumberOfWorkers = numberOfWorkers;
        ProcessInfo = new ProcessInfo();
    }

    public int NumberOfWorkers { get; }

    public ProcessInfo ProcessInfo { get; }

    /// <summary>
    /// Replaced and disposed only inside a lock on PreviewImageSync.
    /// </summary>
    public Image PreviewImage { get; private set; }

    public object PreviewImageSync { get; } = new object();

    public event PropertyChangedEventHandler PropertyChanged;

    public event ProcessingEvent ItemProcessedEvent;

    public event EventHandler ProcessingCompletedEvent;

    /// <summary>
    /// Rebuilt on each read by prefixing a dot to every extension listed for every decoder format.
    /// </summary>
    private static IEnumerable<string> DecoderExtensions =>
        ImageIO.SupportedDecoderImageFormats.Values.SelectMany(v => v).Select(e => "." + e);

    public IEnumerable<ValidationError> ValidateSession(Session session)
    {
        return new SessionValidator().ValidateSession(session);
    }

    public void Run(Session session)
    {
        Run(session, DecoderExtensions);
    }

    /// <summary>
    /// Starts the workers on the images of the given extensions and returns at once; the run ends
    /// with ProcessingCompletedEvent.
    /// </summary>
    internal void Run(Session session, IEnumerable<string> extensions)
    {
        // A Run while a batch is in progress is ignored.
        if (ProcessInfo.IsProcessing) return;

        // Clears a Stop left from an earlier run, so that it does not end this one at once.
        _stopRequested = false;
        ProcessInfo.CurrentSession = session;
        ProcessInfo.ResetProcessed();
        ProcessInfo.ProcessingFiles.Clear();

        // Counters start from the values shown; the originals are kept so that a counter that is
        // not to be remembered goes back to them when the run ends.
        foreach (var layer in session.Layers)
            layer.OriginalTextCounterStart = layer.TextCounterStart;
        foreach (var profile in session.Profiles)
            profile.OriginalFileCounterStart = profile.FileCounterStart;

        // Files are listed on the calling thread, before any worker starts.
        var jobs = CreateJobs(session, extensions);
        lock (_jobs)
        {
            _jobs.Clear();
            foreach (var job in jobs) _jobs.Enqueue(job);
        }

        ProcessInfo.TotalToProcess = jobs.Count;
        ProcessInfo.IsProcessing = true;
        _logger.Info($"Processing {jobs.Count} image(s) with {NumberOfWorkers} worker(s).");

        // Set before the threads start, so a worker that finds the queue empty cannot bring the
        // count to zero early. With no jobs, every worker exits at once and the last one still
        // raises ProcessingCompletedEvent.
        _activeWorkers = NumberOfWorkers;
        // Background threads do not keep the process alive when the app exits.
        for (var i = 0; i < NumberOfWorkers; i++)
            new Thread(Work) {Name = "Worker " + (i + 1), IsBackground = true}.Start();
    }

    /// <summary>
    /// Only raises the flag. Jobs left in the queue are not processed and are cleared by the next
    /// Run. Completion still runs once all workers exit.
    /// </summary>
    public void Stop()
    {
        _logger.Info("Processing stop requested.");
        _stopRequested = true;
    }

    /// <summary>
    /// One job per image: a file source gives itself, a folder source every image below it, with
    /// the image's folder relative to the source kept as the job's sub folder.
    /// </summary>
    internal static IList<Job> CreateJobs(Session session, IEnumerable<string> extensions)
    {
        var jobs = new List<Job>();
        foreach (var source in session.ImageSources)
        {
            foreach (var file in source.GetProcessList(extensions))
            {
                // For source "C:\Photos\" and file "C:\Photos\Trips\a.jpg", the folder
                // "C:\Photos\Trips" minus the 9 characters of "C:\Photos" gives "\Trips". A file
                // directly in the source gives an empty sub folder.
                var subFolder = source.ImageSourceType == ImageSourceType.Folder
                    ? Path.GetDirectoryName(file).Substring(source.SourceLocation.TrimEnd('\\', '/').Length)
                    : string.Empty;
                jobs.Add(new Job(session, file, subFolder));
            }
        }

        return jobs;
    }

    /// <summary>
    /// Each worker takes jobs until the queue is empty or a stop is requested. An exception in one
    /// job is logged and reported, and the worker moves on to the next job.
    /// </summary>
    private void Work()
    {
        try
        {
            while (!_stopRequested)
            {
                Job job;
                lock (_jobs)
                {
                    if (_jobs.Count == 0) break;
                    job = _jobs.Dequeue();
                }

                // Shows the job's source path as the file being processed.
                ProcessInfo.UpdateCurrentFile(job.ImageSource);
                try
                {
                    GenerateWatermarkedImages(job);
                    // Raised on the worker thread, so handlers must marshal to the UI themselves.
                    ItemProcessedEvent?.Invoke(this, new ProcessingEventArgs(null, job));
                }
                catch (Exception ex)
                {
                    _logger.Error("Processing failed: " + job, ex);
                    ProcessInfo.RaiseProcessExceptionEvent(ex, job);
                }
                finally
                {
                    // Counts failed jobs as well as successful ones, so the processed count
                    // reaches TotalToProcess unless the run is stopped.
                    ProcessInfo.IncrementProcessed();
                }
            }
        }
        finally
        {
            ProcessInfo.UpdateCurrentFile(null);
            // Runs in the outer finally, so a worker leaving on an exception still counts down.
            if (Interlocked.Decrement(ref _activeWorkers) == 0) CompleteRun();
        }
    }

    /// <summary>
    /// Runs on the last worker's thread. Counters whose preserve flag is off go back to the start
    /// values saved by Run, and counters with the flag set keep the value they reached.
    /// </summary>
    private void CompleteRun()
    {
        var session = ProcessInfo.CurrentSession;
        foreach (var layer in session.Layers.Where(l => !l.TextCounterPreserve))
            layer.TextCounterStart = layer.OriginalTextCounterStart;
        foreach (var profile in session.Profiles.Where(p => !p.FileCounterPreserve))
            profile.FileCounterStart = profile.OriginalFileCounterStart;

        _logger.Info($"Processing complete: {ProcessInfo.ProgressString}.");
        // Cleared before the completion event, so a handler may start a new Run.
        ProcessInfo.IsProcessing = false;
        ProcessingCompletedEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Renders the selected file, or the first image of a selected folder, or else the default
    /// preview image, with the session's layers, and publishes it as PreviewImage.
    /// </summary>
    public void GeneratePreview(Session session, ImageSource imageSource)
    {
        try
        {
            ProcessInfo.IsGeneratingPreview = true;

            // No source gives no path. A file source uses its own location, and a folder source
            // uses the first image listed from it, or null when it holds none.
            var path = imageSource == null
                ? null
                : imageSource.ImageSourceType == ImageSourceType.File
                    ? imageSource.SourceLocation
                    : imageSource.GetProcessList(DecoderExtensions).FirstOrDefault();

            // A failed load returns null from the cache, and the default image is used instead.
            var source = (path == null ? null : _previewCache.GetImage(path, session.HighQualityPreview, session.UseEmbeddedColourInformation))
                         ?? _defaultPreviewImage;
            // With no default image either, the previous preview stays as it was.
            if (source == null) return;

            // Layers are drawn on a copy, so the cached source stays unmarked and can be reused
            // for the next preview. The copy is given the source's DPI.
            var preview = new Bitmap(source);
            preview.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            // A preview job has no sub folder, and its path is null when the default image is
            // shown.
            _layerProcessor.ProcessLayers(new Job(session, path, null), preview, true);

            lock (PreviewImageSync)
            {
                PreviewImage?.Dispose();
                PreviewImage = preview;
            }

            // Raised outside the lock, so handlers can take PreviewImageSync to read the new
            // image.
            OnPropertyChanged(nameof(PreviewImage));
        }
        catch (Exception ex)
        {
            _logger.Error("Preview failed.", ex);
            // A preview failure is reported with no job.
            ProcessInfo.RaiseProcessExceptionEvent(ex, null);
        }
        finally
        {
            ProcessInfo.IsGeneratingPreview = false;
        }
    }

    public void SavePreviewImage(string path)
    {
        lock (PreviewImageSync)
        {
            // Holding the lock keeps GeneratePreview from disposing the image while it is being
            // saved.
            ImageIO.SaveImage(PreviewImage, path);
        }
    }

    /// <summary>
    /// Loads the source once and exports it through each profile that is enabled and produces
    /// output. It throws when the file is unavailable or cannot be decoded.
    /// </summary>
    public void GenerateWatermarkedImages(Job request)
    {
        if (!request.ImageSource.IsFileAvailable())
        {
            throw new FileLoadException(string.Format(Strings.PromptErrorCouldNotOpenImage, request, string.Empty));
        }

        if (request.Session.Profiles.All(profile => !profile.Enabled))
        {
            return;
        }

        // When no profile saves to a file or has an enabled upload credential, there is nothing to
        // produce.
        if (request.Session.Profiles.All(profile => !profile.FileSaveToFileEnabled && (!profile.UploadEnable || profile.UploadProviderCredentials.All(credential => !credential.Enabled))))
        {
            return;
        }

        // If any profile requires it obtain the watermarked copy of the original image
        bool watermarkedCopyRequired = request.Session.Profiles.Any(profile => profile.Enabled && (!profile.ResizeBeforeWatermark || !profile.ResizeEnable));

        // Obtain the Original Image
        using (var originalImg = Extensions.ImageFromFileCloned(request.ImageSource, request.Session.UseEmbeddedColourInformation))
        {
            // ImageFromFileCloned returning null means the image could not be decoded.
            if (originalImg == null)
            {
                throw new Exception(string.Format(Strings.PromptErrorCouldNotOpenImage, request, string.Empty));
            }

            // The watermarked copy is built at most once and shared by every profile that
            // watermarks before resizing or does not resize. Profiles that resize first draw
            // layers on their own resized image.
            Image original = null;
            if (watermarkedCopyRequired)
            {
                _logger.Debug(string.Format("Applying watermark to image source {0}", request));
                // Drawn on a clone, so originalImg stays unmarked for the profiles that resize
                // first.
                original = (Image)originalImg.Clone();
                _layerProcessor.ProcessLayers(request, original, false);
            }

            try
            {
                // Now we can loop through our profiles and apply them
                foreach (var profile in request.Session.Profiles)
                {
                    if (!profile.Enabled) continue;

                    // Same skip rule as the early return above, applied per profile.
                    if (!profile.FileSaveToFileEnabled && (!profile.UploadEnable || profile.UploadProviderCredentials.All(credential => !credential.Enabled))) continue;

                    _logger.Debug(string.Format("Processing profile {0}", profile.Name));
                    ExportProfile(request, profile, originalImg, original);
                }
            }
            finally
            {
                // Disposed only after every profile has used it; originalImg is disposed by the
                // using block.
                if (original != null)
                    original.Dispose();
                GC.Collect();
            }
        }
    }

    /// <summary>
    /// Writes one profile's output file and uploads it. When the profile does not keep files, the
    /// output goes to the temp folder and is deleted afterwards, whether the upload succeeds or
    /// fails.
    /// </summary>
    protected void ExportProfile(Job request, Profile profile, Image original, Image watermarkImage)
    {
        Image profileImage = null;
        bool deleteOutput = false;

        FileInfo outputFile = null;
        try
        {
            outputFile = GetOutputFile(request, profile);
            // Null means the target exists and overwriting is off, so this profile skips the image
            // without an error.
            if (outputFile == null)
            {
                return;
            }

            // The file is only a staging copy for upload when saving is off or no destination is
            // set.
            deleteOutput = !profile.FileSaveToFileEnabled || string.IsNullOrEmpty(profile.FileDestination);

            profileImage = CreateProfileImage(request, profile, original, watermarkImage);

            ApplyImageFormatSettings(profile, profileImage);
            // DPI and greyscale are applied before saving, and the upload reads the saved file, so
            // this order is required.
            SaveOutputImage(request, profile, outputFile, profileImage);

            PublishFilesToProfileProviders(profile, outputFile);
        }
        finally
        {
            // Cleanup errors are caught and logged, so they cannot replace an exception already
            // thrown from the try block.
            try
            {
                if (outputFile != null && deleteOutput && File.Exists(outputFile.FullName))
                {
                    outputFile.Delete();
                }
            }
            catch (Exception innerEx)
            {
                _logger.Error("Unable to clean up output", innerEx);
            }

            if (profileImage != null)
                profileImage.Dispose();
            GC.Collect();
        }
    }

    /// <summary>
    /// Uploads run one after another, and each is waited on. A failing upload throws out of the
    /// loop, and the remaining credentials of this profile are not tried.
    /// </summary>
    private void PublishFilesToProfileProviders(Profile profile, FileInfo outputFile)
    {
        if (!profile.UploadEnable)
            return;

        foreach(var providerSetting in profile.UploadProviderCredentials)
        {
            if (providerSetting.UploadDestination == null) continue;

            if (String.IsNullOrEmpty(providerSetting.UploadDestination.Path)) continue;
            if (!providerSetting.Enabled) continue;

            // The status text is the localised string with its "-FILENAME-" placeholder replaced
            // by the full output path.
            ProcessInfo.UpdateCurrentFile(Strings.ProcessingUploadingFile.Replace("-FILENAME-", outputFile.FullName));
            var task = providerSetting.Provider.PublishFileAsync(providerSetting, providerSetting.UploadDestination, outputFile.Name, outputFile.FullName, true);
            task.Wait();

            _logger.Debug(string.Format("Uploaded {0} file {1}", providerSetting.ProviderName, outputFile.FullName));
        }
    }

    private void SaveOutputImage(Job request, Profile profile, FileInfo outputFileInfo, Image profileImage)
    {
        _logger.Debug(string.Format("Saving Image: {0}", outputFileInfo.FullName));

        // An output kept in the original format is saved at quality 100, and any other format uses
        // the profile's quality.
        ImageIO.SaveImage(profileImage, outputFileInfo.FullName, profile.ImageFormatOriginal ? 100L : profile.ImageFormatOutputQuality);

        // Runs after the save, because CopyExif reads and rewrites the saved file.
        if (profile.ImageFormatPreserveExif)
        {
            CopyExif(request.ImageSource, outputFileInfo.FullName);
        }
    }

    /// <summary>
    /// Copies the EXIF (APP1) segments of a JPEG source into a saved JPEG output, right after its
    /// start marker. Other formats carry no such segments and are left as saved.
    /// </summary>
    internal static void CopyExif(string sourcePath, string outputPath)
    {
        // Environment variables in the source path are expanded before reading.
        var source = File.ReadAllBytes(Environment.ExpandEnvironmentVariables(sourcePath));
        var output = File.ReadAllBytes(outputPath);
        if (!IsJpeg(source) || !IsJpeg(output)) return;

        var exif = new MemoryStream();
        // Segments follow the start marker as FF, marker, two length bytes (which count
        // themselves), until the start of scan (DA) where the image data begins.
        for (var i = 2; i + 4 <= source.Length && source[i] == 0xFF && source[i + 1] != 0xDA;)
        {
            var length = (source[i + 2] << 8) | source[i + 3];
            if (source[i + 1] == 0xE1) exif.Write(source, i, length + 2);
            i += length + 2;
        }

        if (exif.Length == 0) return;
        // Rewrites the output as its start marker, then the copied segments, then the rest of the
        // output unchanged, including any segments the encoder wrote.
        using (var fs = new FileStream(outputPath, FileMode.Create))
        {
            fs.Write(output, 0, 2);
            exif.WriteTo(fs);
            fs.Write(output, 2, output.Length - 2);
        }
    }

    /// <summary>
    /// Only the two-byte start marker FF D8 and a length over 4 bytes are checked.
    /// </summary>
    private static bool IsJpeg(byte[] data) => data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>
    /// Builds the target path in the destination or the temp folder and creates that folder if
    /// needed. Returns null only when saving to a file without overwrite and the target already
    /// exists.
    /// </summary>
    internal FileInfo GetOutputFile(Job request, Profile profile)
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
        if (profile.FileMaintainFolderStructure && !string.IsNullOrEmpty(request.SubFolder))
        {
            // Plain concatenation: "D:\Out" and "\Trips" give "D:\Out\Trips". It depends on the
            // sub folder starting with a separator, as CreateJobs produces.
            path = string.Format("{0}{1}", path, request.SubFolder);
        }

        DirectoryInfo directoryInfo = new DirectoryInfo(path);
        if (!directoryInfo.Exists)
        {
            directoryInfo.Create();
        }

        FileInfo originalFile = new FileInfo(request.ImageSource);
        StringBuilder stringBuilder = new StringBuilder();
        // With prefix "img_", counter 5 and increment 1, the name is "img_5" and the profile's
        // counter becomes 6 for the next file.
        if (profile.FileRenameFiles)
        {
            if (!string.IsNullOrEmpty(profile.FilePrefix))
            {
                stringBuilder.Append(profile.FilePrefix);
            }
            if (profile.FileCounterStart.HasValue)
            {
                // Workers share the profile, so the lock keeps two of them from taking the same
                // number.
                lock (profile)
                {
                    stringBuilder.Append(profile.FileCounterStart);
                    profile.FileCounterStart += profile.FileCounterIncrement;
                }
            }
        }
        // Renaming off, or an empty prefix with no counter, keeps the source's base name, so
        // "a.jpg" gives "a".
        if (stringBuilder.Length < 1)
        {
            stringBuilder.Append(originalFile.Name.Remove(originalFile.Name.Length - originalFile.Extension.Length, originalFile.Extension.Length));
        }

        // The original format keeps the source's extension; otherwise the profile's encoder, or
        // the default one, names it.
        string extension = originalFile.Extension;
        if (!profile.ImageFormatOriginal)
        {
            // A profile without its own output format falls back to the format given to the
            // constructor.
            extension = string.Format(".{0}", ImageIO.EncoderGuidToExtension(profile.ImageFormatOutputFormat ?? _imageFormatId));
        }

        stringBuilder.Append(extension);
        var fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, stringBuilder.ToString()));
        // Temp files for upload are reused even when overwriting is off.
        if (profile.FileSaveToFileEnabled && !profile.FileOverwriteExistingFiles && fileInfo.Exists)
        {
            return null;
        }

        return fileInfo;
    }

    /// <summary>
    /// Returns a new image that the caller owns and disposes. When resizing comes first, an
    /// unmarked clone is resized and then the layers are drawn on it. Otherwise the shared
    /// watermarked copy is resized or cloned.
    /// </summary>
    private Image CreateProfileImage(Job request, Profile profile, Image original, Image watermarkImage)
    {
        Image profileImage = null;
        if (profile.ResizeEnable)
        {
            if (profile.ResizeBeforeWatermark)
            {
                // The result of the resize outlives the clone, which is disposed at the end of
                // this block.
                using (Image image = (Image)original.Clone())
                {
                    if (profile.ResizePreserveAspect)
                    {
                        // Only the smaller of the two settings is passed, and the other is passed
                        // as null. For example, 800 by 600 passes height 600, and equal values
                        // also take the height branch.
                        if (profile.ResizeFormatWidth < profile.ResizeFormatHeight)
                        {
                            profileImage = image.CreateNewResizedImage(profile.ResizeFormatWidth, null);
                        }
                        else
                        {
                            profileImage = image.CreateNewResizedImage(null, profile.ResizeFormatHeight);
                        }
                    }
                    else
                    {
                        profileImage = image.CreateNewResizedImage(profile.ResizeFormatWidth, profile.ResizeFormatHeight);
                    }
                }
                _layerProcessor.ProcessLayers(request, profileImage, false);
            }
            else
            {
                if (profile.ResizePreserveAspect)
                {
                    if (profile.ResizeFormatWidth < profile.ResizeFormatHeight)
                    {
                        profileImage = watermarkImage.CreateNewResizedImage(profile.ResizeFormatWidth, null);
                    }
                    else
                    {
                        profileImage = watermarkImage.CreateNewResizedImage(null, profile.ResizeFormatHeight);
                    }
                }
                else
                {
                    profileImage = watermarkImage.CreateNewResizedImage(profile.ResizeFormatWidth, profile.ResizeFormatHeight);
                }
            }
        }
        else
        {
            // Cloned so that DPI and greyscale changes do not reach the copy shared by other
            // profiles.
            profileImage = (Image)watermarkImage.Clone();
        }
        return profileImage;
    }

    private void ApplyImageFormatSettings(Profile profile, Image image)
    {
        // DPI changes only when custom DPI is on and the value is positive.
        if (profile.ImageFormatCustomDpi && profile.ImageFormatDpi > 0)
        {
            ((Bitmap)image).SetResolution(profile.ImageFormatDpi, profile.ImageFormatDpi);
        }

        if (profile.ImageFormatSaveasGreyscale)
        {
            image.ConvertToGreyscale();
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
