using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Watermark.Models;

namespace Watermark.Processing;

/// <summary>
/// The batch and preview engine that WApp holds and the windows drive.
/// </summary>
public interface IProcessor : INotifyPropertyChanged
{
    int NumberOfWorkers { get; }

    ProcessInfo ProcessInfo { get; }

    /// <summary>
    /// The last rendered preview; read it only while holding PreviewImageSync.
    /// </summary>
    Image PreviewImage { get; }

    object PreviewImageSync { get; }

    event ProcessingEvent ItemProcessedEvent;

    event EventHandler ProcessingCompletedEvent;

    void Run(Session session);

    void Stop();

    void GeneratePreview(Session session, ImageSource imageSource);

    void SavePreviewImage(string path);

    IEnumerable<ValidationError> ValidateSession(Session session);
}
