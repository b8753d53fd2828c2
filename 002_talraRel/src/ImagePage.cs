/*
 * Shows one image at a time from a question's images_list. Toolbar back and forward buttons step
 * through the list, a "Remove Image" bar sits over the bottom of the image, and a label shows the
 * position. Everything is driven by targetImage: CurrentIndex finds its position in images_list,
 * and SetImage records it, updates the label and makes its Image the only visible view. Image
 * views are created lazily and cached by file name. Their sources are cached separately: they are
 * taken from the optional shared pool when it holds them, otherwise loaded from a file in local
 * storage. Deleting passes the name to the callback, then rereads images_list to pick a neighbour
 * or show the empty message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using PCLStorage;

namespace talraRel
{
    public class ImagePage : CustomPage
    {
        /// <summary>
        /// DeleteActiveImage rereads question.images_list right after this call, so the images the
        /// page shows next depend on what the implementation leaves in that list.
        /// </summary>
        public interface IImagePageCallback
        {
            void OnImageDeleted(string fileName);
        }

        /// <summary>
        /// Used as both the width and height request of every cached Image.
        /// </summary>
        const int PREVIEW_SIZE = 500;

        /// <summary>
        /// An empty value, set by ShowNoImages, makes CurrentIndex return -1, which turns
        /// navigation and deletion into no-ops.
        /// </summary>
        string targetImage;

        AbsoluteLayout imageContainer;
        /// <summary>
        /// imagePool is keyed by source name, which carries the "min-" prefix on Android;
        /// imageViewPool is keyed by the plain file name.
        /// </summary>
        Dictionary<string, ImageSource> imagePool = new Dictionary<string, ImageSource>();
        Dictionary<string, Image> imageViewPool = new Dictionary<string, Image>();

        QuestionModel question;

        IImagePageCallback callback;

        CustomLabel imageDescription;

        StackLayout noImageLayout;
        StackLayout imageLayout;

        /// <summary>
        /// May be null. It is looked up with the same possibly prefixed key, and only the Source of
        /// each shared Image is reused, never the Image itself.
        /// </summary>
        private Dictionary<string, Image> sharedImagePool;

        public ImagePage(IImagePageCallback callback, QuestionModel question, string targetImage, Dictionary<string, Image> sharedImagePool = null)
        {
            Title = "Image Viewer";
            this.question = question;
            this.callback = callback;
            this.sharedImagePool = sharedImagePool;

            ToolbarItems.Add(new ToolbarItem("back", "back.png", () =>
            {
                NavigateBack();
            }));
            ToolbarItems.Add(new ToolbarItem("forward", "forward.png", () =>
            {
                NavigateForward();
            }));

            imageContainer = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            var questionLabel = new CustomLabel(UI.Styles.LabelProjectTitle)
            {
                Text = string.Format("Question: {0}", question.text),
                FontSize = 16,
                LineBreakMode = LineBreakMode.WordWrap
            };

            imageDescription = new CustomLabel(UI.Styles.LabelProjectSubTitleA)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var bottomButton = new CustomButton
            {
                Text = "CLOSE",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                IsBanner = true,
            };
            // This button appears only inside noImageLayout. Navigation failures are logged as
            // warnings rather than thrown.
            bottomButton.Command = new Command(async () =>
            {
                try
                {
                    if (Parent != null)
                    {
                        await Navigation.PopAsync(App.ShouldAnimate);
                    }
                }
                catch(Exception exc)
                {
                    TrackingHelper.TrackHandledException(exc, TrackingHelper.ExceptionSeverity.WARNING);
                }
            });

            // Hidden until ShowNoImages swaps it in for imageLayout.
            noImageLayout = new StackLayout
            {
                Padding = 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                IsVisible = false,
                Children =
                {
                    new CustomLabel(UI.Styles.LabelProjectSubTitleA)
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 18,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = "No images remain for this question."
                    },
                    bottomButton
                }
            };

            // The tap target is a ContentView with a gesture recognizer instead of a button; its
            // background is black at 0.6 alpha, so the image shows through.
            var deleteButton = new ContentView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                MinimumHeightRequest = 80,
                BackgroundColor = new Color(0, 0, 0, 0.6),
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Image
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            Source = ImageSource.FromFile("ic_clear_white_36dp.png"),
                            HeightRequest = 20,
                            WidthRequest = 20,
                            Aspect = Aspect.AspectFit
                        },
                        new CustomLabel(UI.Styles.LabelProjectSubTitleA)
                        {
                            TextColor = Color.White,
                            FontSize = 18,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center,
                            Text = "Remove Image"
                        }
                    }
                }
            };
            deleteButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => {
                    DeleteActiveImage();
                })
            });

            var containerLayout = new AbsoluteLayout();
            // The image area fills the container, and the delete bar is pinned to the bottom (y =
            // 1) at full width and 15% of the height, overlapping the image.
            containerLayout.Children.Add(imageContainer,
                                       new Rectangle(0,
                                         0,
                                         1, 1),
                                       AbsoluteLayoutFlags.All);
            containerLayout.Children.Add(deleteButton,
                                       new Rectangle(0.5,
                                                     1,
                                                     1, 0.15),
                                       AbsoluteLayoutFlags.All);

            imageLayout = new StackLayout
            {
                Padding = new Thickness(14, 2, 14, 5),
                HorizontalOptions = LayoutOptions.Fill,
                Children =
                {
                    containerLayout,
                    imageDescription
                }
            };

            Content = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new StackLayout {
                        Padding = new Thickness(14, 10, 14, 0),
                        Children = {
                            questionLabel
                        }
                    },
                    noImageLayout,
                    imageLayout
                }
            };

            // A name missing from images_list is still shown, but the position label stays empty
            // and back/forward do nothing.
            SetImage(targetImage);
        }

        void NavigateBack()
        {
            if (!HasPrevious())
            {
                return;
            }

            // HasPrevious guarantees an index of at least 1, so index - 1 stays in range.
            SetImage(question.images_list[CurrentIndex() - 1]);
        }

        void NavigateForward()
        {
            if (!HasNext())
            {
                return;
            }

            SetImage(question.images_list[CurrentIndex() + 1]);
        }

        bool HasNext()
        {
            // With 3 images, index 1 gives 2 < 3, so true; index 2 gives 3 < 3, so false. An index
            // of -1 is rejected first.
            bool hasNext = (CurrentIndex() >= 0 && question.images_list != null && CurrentIndex() + 1 < question.images_list.Length);
            return hasNext;
        }

        bool HasPrevious()
        {
            // Both -1 (not found) and 0 (first image) give false.
            bool hasPrevious = CurrentIndex() > 0;
            return hasPrevious;
        }

        int CurrentIndex()
        {
            // Returns -1 when there is no list, no current name, or no match. If a name appears
            // twice, the first position wins.
            if (question?.images_list == null || string.IsNullOrEmpty(targetImage))
            {
                return -1;
            }
            return new List<string>(question.images_list).IndexOf(targetImage);
        }

        void SetImage(string targetImage)
        {
            // Must be stored first, because CurrentIndex reads the field rather than the
            // parameter.
            this.targetImage = targetImage;

            if (CurrentIndex() >= 0)
            {
                // Index 0 in a 4-image list reads "Image 1 of 4".
                imageDescription.Text = string.Format("Image {0} of {1}", CurrentIndex() + 1, question.images_list.Length);
            }

            var image = GetImage(targetImage);
            // A null Parent means the view has not been placed yet. Each view is added once, so
            // the container keeps one child per image visited, and visibility decides which one
            // shows.
            if (image.Parent == null)
            {
                imageContainer.Children.Add(image,
                                           new Rectangle(0,
                                             0,
                                             1, 1),
                                           AbsoluteLayoutFlags.All);
            }

            // Hides every cached view except the selected one; null entries are skipped.
            foreach (var value in imageViewPool.Values)
            {
                if (value != null)
                {
                    value.IsVisible = value == image;
                }
            }
        }

        Image GetImage(string targetImage)
        {
            // Created on first request and reused afterwards, so revisiting an image reuses its
            // view and source.
            if (!imageViewPool.ContainsKey(targetImage))
            {
                imageViewPool.Add(targetImage, new Image
                {
                    Aspect = Aspect.AspectFill,
                    WidthRequest = PREVIEW_SIZE,
                    HeightRequest = PREVIEW_SIZE,
                    Source = GetImageSource(targetImage)
                });
            }
            return imageViewPool[targetImage];
        }

        ImageSource GetImageSource(string targetImageSource)
        {
            // On Android the thumbnail name is used, for example "a.jpg" becomes "min-a.jpg", for
            // both the cache key and the file path.
            if (App.IsAndroid)
            {
                targetImageSource = "min-" + targetImageSource;
            }

            if (imagePool.ContainsKey(targetImageSource))
            {
                return imagePool[targetImageSource];
            }

            if (sharedImagePool != null && sharedImagePool.ContainsKey(targetImageSource))
            {
                var sharedImage = sharedImagePool[targetImageSource];
                // A shared entry whose Image is null falls through to loading from disk.
                if (sharedImage != null)
                {
                    imagePool[targetImageSource] = sharedImage.Source;
                    return imagePool[targetImageSource];
                }
            }

            var folder = PCLStorage.FileSystem.Current.LocalStorage;
            // Builds the path as the local storage folder, a slash, then the possibly prefixed
            // name.
            imagePool[targetImageSource] = Xamarin.Forms.ImageSource.FromFile(string.Format("{0}/{1}", folder.Path, targetImageSource));

            return imagePool[targetImageSource];
        }

        void DeleteActiveImage()
        {
            if (CurrentIndex() < 0)
            { 
                return;
            }

            // The index is captured before the callback, because the callback may change
            // images_list and the old position is needed afterwards.
            var tempImageIndex = CurrentIndex();

            if (callback != null)
            {
                callback.OnImageDeleted(targetImage);
            }

            // An emptied list switches to the no-images view and clears targetImage.
            if (question.images_list.Length == 0)
            {
                ShowNoImages();
                return;
            }

            // With 3 images, removing index 2 leaves 2 entries, so 2 is out of range and index 1
            // is shown. Removing index 0 shows the image that moved into index 0.
            if(tempImageIndex < question.images_list.Length)
            {
                SetImage(question.images_list[tempImageIndex]);
            } else
            {
                SetImage(question.images_list[tempImageIndex-1]);
            }
        }

        void ShowNoImages()
        {
            // Clearing the name makes later CurrentIndex calls return -1, so the toolbar buttons
            // and the delete bar do nothing.
            targetImage = string.Empty;
            imageLayout.IsVisible = false;
            noImageLayout.IsVisible = true;
        }
    }
}
