global using Xunit;
global using MotionStudio;
