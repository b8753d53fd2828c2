/*
 * Binder that gives a bound client the UploadService instance it was created with, through
 * GetUploadService.
 */
using Android.OS;

namespace talraRel.Android
{
    public class UploadServiceBinder : Binder
    {
        UploadService service;

        public UploadServiceBinder(UploadService service)
        {
            this.service = service;
        }

        public UploadService GetUploadService()
        {
            return service;
        }
    }
}
