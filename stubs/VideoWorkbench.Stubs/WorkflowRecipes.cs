// Stands in for the workflow recipe server (V4AutoMixRecipes.Endpoint and its two older addresses): each address
// serves a recipe for the client generation it names, holding what V4AutoMixRecipe.Validate requires.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

public static class WorkflowRecipes
{
    /// <summary>While set, every request loses its connection before an answer, as if the server could not be reached.</summary>
    public static bool Unreachable { get; set; }

    public static Task<StandIn> StartAsync() => StandIn.StartAsync(app =>
    {
        app.Use(async (context, next) =>
        {
            if (Unreachable) context.Abort();
            else await next(context);
        });
        app.MapGet("/assets/workflow-v5.4.json", () => Recipe(new Version(5, 4, 0), "segmented-v1"));
        app.MapGet("/assets/workflow-v5.json", () => Recipe(new Version(5, 0, 0), null));
        app.MapGet("/workflows/v4/automix.json", () => Recipe(new Version(4, 0, 7), null));
    });

    /// <summary>
    /// The recipe's revision is the client version it needs, numbered with the day it was served; the segmented
    /// duration strategy comes only with the 5.4 recipe, the first client generation that runs it.
    /// </summary>
    private static IResult Recipe(Version minimum, string? durationStrategy)
    {
        var now = DateTimeOffset.UtcNow;
        return Results.Json(new
        {
            schemaVersion = 1, id = "short-drama-auto", revision = $"{minimum}.{now:yyyyMMdd}", minimumClientVersion = minimum.ToString(),
            updatedAt = now, name = "一键画面精选", durationStrategy
        });
    }
}
