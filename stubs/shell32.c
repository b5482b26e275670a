/* Stand-in for the Windows shell's shell32.dll: there is no shell here to tell of a changed file
   association, so SHChangeNotify has nothing to notify. */
void SHChangeNotify(unsigned int event_id, unsigned int flags, const void *item1, const void *item2) {
    (void)event_id; (void)flags; (void)item1; (void)item2;
}
