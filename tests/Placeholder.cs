namespace MEdiaSpace.Tests { }
