// Screen post effect: warms the picture by `warmth` (plainest form).
shader_type canvas_item;

uniform sampler2D screen_texture : hint_screen_texture, filter_linear_mipmap;
uniform float warmth = 0.0;

void fragment() {
	vec3 c = texture(screen_texture, SCREEN_UV).rgb;
	COLOR = vec4(c * vec3(1.0 + warmth * 0.1, 1.0, 1.0 - warmth * 0.1), 1.0);
}
