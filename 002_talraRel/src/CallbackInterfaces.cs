using Survey.TransitionLogic;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using talraRel.Controls;
using talraRel.Standard;
using static talraRel.GoogleModels;
using static talraRel.ImagePage;
using talraRel;

namespace talraRel {
    /// <summary>
    /// One list of photo paths plus a single video path per call.
    /// </summary>
    public interface IAttachMediaCallback {
        void OnAttachMedia(List<string> photoFiles, string videoFile);
    }

    public interface IChooseImageCallback {
        void OnChooseImage(string uri);
        void OnChooseImageFail(string reason);
    }

    /// <summary>
    /// Failure carries no reason, unlike OnChooseImageFail.
    /// </summary>
    public interface ITakeImageCallback {
        void OnTakeImageSuccess(string path);
        void OnTakeImageFailure();
    }

    public interface ITakeMultiImageCallback {
        /// <summary>
        /// The barcode, text and unselected-image lists default to null, so implementers must treat
        /// null as none given.
        /// </summary>
        void OnTakeMultiImageSuccess(List<string> files, List<BarcodeAnswer> barcodes = null, List<SurveyTextRecognition> textRecognitions = null, List<string> unselectedImages = null);
        void OnTakeMultiImageFailure();
        string QuestionName { get; }
    }

    public interface IVideoHelper{
        Task<string> TakeVideoAsync(String quality, int length); //Take a video and return the file path. Quality is small, medium or large. Length in seconds. 
        Task<string> SelectVideoAsync();
        void TakeVideoWithCallback(ITakeVideoCallback callback, string question_id, string quality, int length); //run TakeVideoAsync and then callback with the events
        string GetVideoThumbnail(string path, float quality = 1.0f, float maxWidth = 0, float maxHeight = 0); // gets a thumbnail and returns it's path using the AutoScalePicture algorithm
        void ChooseVideoWithCallback(IChooseVideoCallback callback, String question_id);
        void SetChooseVideoCallback(IChooseVideoCallback callback);
        void SetTakeVideoCallback(ITakeVideoCallback callback);
    }

    public interface IChooseVideoCallback{
        void OnChooseVideo(string uri);
        void OnChooseVideoFail(string reason);
    }

    public interface ITakeVideoCallback {
        void OnTakeVideoSuccess(string path);
        void OnTakeVideoFailure();
    }

    public interface IWwwHelper : IJavascriptEngine{ //Execute EvalJs to run javascript in an HTML container
        void EvalJs(string js, Action<string> callback);
        void ClearWebCache(bool clearDiskCache);
    }

    public interface IImageHelper {
        Task<string> Photo(bool useCamera, string path, Position position, float quality = 1.0f, float scale = 0, bool preferFrontCamera = false);
        //Automatically scale the picture and set orientation and GPS in the exif data. Used on 2.6 and above
        string AutoScale (string path, float quality = 1.0f, float maxWidth = 0, float maxHeight = 0, string newpath = "", bool forceExif = false, bool isThumbnail = false);
        //Same as AutoScale but with an int for the width instead of the options bitmap computation
        string AutoScale (string path, float quality = 1.0f, float scaleFactor = 0, string newpath = "", bool forceExif = false, bool isThumbnail = false);
        void ChooseImageWithCallback (IChooseImageCallback callback, string question_id);
        void TakeImageWithCallback (ITakeImageCallback callback, string question_id, bool preferFrontCamera = false);
        /// <summary>
        /// The Set*Callback methods register a callback apart from the *WithCallback calls, which
        /// take one per request.
        /// </summary>
        void SetChooseImageCallback (IChooseImageCallback callback);
        void SetMultiImageCallback (ITakeMultiImageCallback callback);
        void SetTakeImageCallback (ITakeImageCallback callback);
        void TakePanoramicWithCallback (ITakePanoramicCallback callback, String questionId, String placeId);
        /// <summary>
        /// include_barcode and include_text_recognition default to false. The matching lists on
        /// ITakeMultiImageCallback are optional.
        /// </summary>
        void TakeMultiImagesWithCallback(ITakeMultiImageCallback callback, string questionId, string placeId, float quality = 1.0f, float scale = 0, bool include_barcode = false, bool include_text_recognition = false);

        ExifData GetExifData(string path);

        void ShowFullSizeView(QuestionModel question, int index, IImagePageCallback callback, Action addMore);
    }

    /// <summary>
    /// Cancel is reported separately from failure and carries no reason.
    /// </summary>
    public interface ITakePanoramicCallback {
        void OnPanoramicSuccess (List<String> files);
        void OnPanoramicFailure (String reason);
        void OnPanoramicCanceled();
    }

    public interface ILocationOverrideCallback {
        void Completed();
    }
    /// <summary>
    /// Returns a Task so callers can await the override. Despite the name, this is an interface.
    /// </summary>
    public interface OverrideCallback {
        Task OverrideCompleted (string reason);
    }
}
