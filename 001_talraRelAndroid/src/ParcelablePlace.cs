/*
 * Converts PlaceModel values to and from ParcelablePlace, an Android parcelable that carries a
 * place's id, name and coordinates inside intents. ParcelablePlace writes its four fields in a
 * fixed order and rebuilds itself through a GenericParcelableCreator exposed as the Java CREATOR
 * field. A null source gives null strings and 0.0 coordinates in both directions.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using global::talraRel.Android;
using Java.Interop;
using Java.Util;

namespace talraRel.Android
{
    public static class ParcelableUtils
    {
        public static ParcelablePlace AsParcelable(this PlaceModel place)
        {
            return new ParcelablePlace(place?._id, place?.location_name, place?.latitude ?? 0.0, place?.longitude ?? 0.0);
        }

        /// <summary>
        /// Copies a Java list into an array by index; every element must implement IParcelable or
        /// the cast throws. An empty list gives an empty array.
        /// </summary>
        public static IParcelable[] AsParcelableArray(this IList parcelList)
        {
            var parcelArray = new IParcelable[parcelList.Size()];
            for (var i = 0; i < parcelList.Size(); i++)
            {
                parcelArray[i] = (IParcelable)parcelList.Get(i);
            }

            return parcelArray;
        }

    }

    /// <summary>
    /// Adapts a delegate to Android's IParcelableCreator. NewArray returns a typed T array, so the
    /// runtime receives an array of the concrete parcelable type.
    /// </summary>
    public sealed class GenericParcelableCreator<T> : Java.Lang.Object, IParcelableCreator where T : Java.Lang.Object, new()
    {
        private readonly Func<Parcel, T> _createFunc;

        public GenericParcelableCreator(Func<Parcel, T> createFromParcelFunc)
        {
            _createFunc = createFromParcelFunc;
        }

        public Java.Lang.Object CreateFromParcel(Parcel source)
        {
            return _createFunc(source);
        }

        public Java.Lang.Object[] NewArray(int size)
        {
            return new T[size];
        }
    }

    /// <summary>
    /// Parcelable model for the <see cref="PlaceModel"/>.
    /// </summary>
    public class ParcelablePlace : Java.Lang.Object, IParcelable
    {
        /// <summary>
        /// ExportField publishes the result as the static CREATOR field that Android looks up to
        /// unparcel this type; it returns the single shared creator built below.
        /// </summary>
        [ExportField("CREATOR")]
        public static GenericParcelableCreator<ParcelablePlace> GetCreator()
        {
            return _creator;
        }

        public string _id { get; set; }

        public string location_name { get; set; }

        public double latitude { get; set; }

        public double longitude { get; set; }

        private static readonly GenericParcelableCreator<ParcelablePlace> _creator =
            new GenericParcelableCreator<ParcelablePlace>((parcel) => new ParcelablePlace(parcel));

        public ParcelablePlace() { }

        public ParcelablePlace(string _id, string location_name, double latitude, double longitude)
        {
            this._id = _id;
            this.location_name = location_name;
            this.latitude = latitude;
            this.longitude = longitude;
        }

        /// <summary>
        /// Reads fields in exactly the order WriteToParcel writes them: id, name, latitude,
        /// longitude. Changing one side without the other corrupts every field after the change.
        /// </summary>
        public ParcelablePlace(Parcel parcelIn)
        {
            _id = parcelIn.ReadString();
            location_name = parcelIn.ReadString();
            latitude = parcelIn.ReadDouble();
            longitude = parcelIn.ReadDouble();
        }

        public void WriteToParcel(Parcel parcelOut, [GeneratedEnum] ParcelableWriteFlags flags)
        {
            parcelOut.WriteString(this._id);
            parcelOut.WriteString(this.location_name);
            parcelOut.WriteDouble(this.latitude);
            parcelOut.WriteDouble(this.longitude);
        }

        /// <summary>
        /// Returning 0 signals no special contents such as file descriptors.
        /// </summary>
        public int DescribeContents()
        {
            return 0;
        }

        /// <summary>
        /// A null ParcelablePlace converts to a PlaceModel with null id and name and 0.0
        /// coordinates, not to null.
        /// </summary>
        public static implicit operator PlaceModel(ParcelablePlace parcelPlace)
        {
            return new PlaceModel
            {
                _id = parcelPlace?._id,
                location_name = parcelPlace?.location_name,
                latitude = parcelPlace?.latitude ?? 0.0,
                longitude = parcelPlace?.longitude ?? 0.0
            };
        }
    }
}
