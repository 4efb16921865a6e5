/*
 * Creates the build program from the arguments, runs it, and disposes it even when running throws.
 */
using AndroidPlayerBuildProgram;

public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using (AndroidPlayerBuildProgram.AndroidPlayerBuildProgram program = new AndroidPlayerBuildProgram.AndroidPlayerBuildProgram(args))
        {
            program.RunBuildProgram();
        }
    }
}
