namespace WinterSled
{
    // What the sled is gliding across, so it can glide on ice but drag over bare ground.
    internal enum Surface
    {
        /// <summary>
        /// Ground is given the value 0, so a Surface that has never been set reads as bare ground,
        /// which is the dragging case.
        /// </summary>
        Ground = 0,
        FrozenGround = 1,
        Snow,
        Powder,
        Ice,
        Wood,
        Stone,
        Water,
    }
}
