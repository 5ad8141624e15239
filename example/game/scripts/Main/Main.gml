// The example game: prints two lines and ends.
show_debug_message("Hello from the example game");
show_debug_message("###game_end###0");
game_end(0);
