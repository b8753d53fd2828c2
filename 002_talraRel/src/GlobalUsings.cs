global using Survey.Helper;
