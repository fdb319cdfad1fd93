/* PLACEHOLDER: stand-in not written yet */
