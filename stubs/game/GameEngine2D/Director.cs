// Plain stand-in for the PSM GameEngine2D library: a director that holds the running scene.
namespace Sce.PlayStation.HighLevel.GameEngine2D;

public class Scene
{
    public virtual void Update(float dt) { }
}

public sealed class Director
{
    public static Director Instance { get; } = new();

    public Scene? CurrentScene { get; private set; }

    public void ReplaceScene(Scene scene) => CurrentScene = scene;
}
