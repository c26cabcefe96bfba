namespace TypeBuilderFx.Core {
    /// <summary>
    /// Builds new components implementing INTER; what an emitter's GetFactory hands back.
    /// </summary>
    public interface IFactory<INTER> {
        INTER Build();
    }

    public interface IFactory<INTER, P1> {
        INTER Build(P1 p1);
    }

    public interface IFactory<INTER, P1, P2> {
        INTER Build(P1 p1, P2 p2);
    }
}
