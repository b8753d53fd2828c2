global using Survey.Helper;
global using static Xamarin.Forms.VisualElement;
